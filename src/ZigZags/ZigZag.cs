using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZigZags
{
    /// <summary>
    /// The join-path search shared by all the algorithms: paths grow from a start table one
    /// relationship at a time, each step joining a table not yet in the path to one already in it
    /// (a chain joins it to the table added last). A path that holds every selected table is a
    /// result and grows no further; the results are those with the fewest tables, each set of
    /// relationships once (an exhaustive search also keeps those with one table more).
    /// </summary>
    public abstract class ZigZag : IZigZag
    {
        private readonly bool _isChain;
        private readonly bool _isReverse;
        private readonly bool _isExhaustive;
        private readonly bool _isAllInOne;

        protected ZigZag(string algorithmName, bool isChain = false, bool isReverse = false, bool isExhaustive = false, bool isAllInOne = false)
        {
            this.AlgorithmName = algorithmName;
            _isChain = isChain;
            _isReverse = isReverse;
            _isExhaustive = isExhaustive;
            _isAllInOne = isAllInOne;
        }

        public string AlgorithmName { get; private set; }

        public Task<List<JoinPath>> ProcessAsync(string tableList, int numOfTables, string riFilePath, List<JoinPath> joinPaths, CancellationToken token)
        {
            var tables = tableList.Split(',').Select(int.Parse).ToList();
            return Task.Run(() => this.Process(tables, numOfTables, riFilePath, joinPaths, token), token);
        }

        protected abstract List<JoinPath> Process(List<int> tables, int numOfTables, string riFilePath, List<JoinPath> joinPaths, CancellationToken token);

        /// <summary>
        /// Searches the paths that join the selected tables; each join is one relationship in one
        /// direction, TableCodes[0] the table it leaves and TableCodes[1] the table it adds.
        /// A path keeps the MetaPath of its first join.
        /// </summary>
        protected List<JoinPath> Search(List<int> selected, int numOfTables, List<JoinPath> joins, CancellationToken token)
        {
            var starts = _isAllInOne ? selected : new List<int> { _isReverse ? selected[selected.Count - 1] : selected[0] };
            var paths = starts.Select(t => new JoinPath { Length = 1, TableCodes = new List<int> { t }, RelationshipCodes = new List<int>() }).ToList();
            var results = new List<JoinPath>();
            var relationshipSets = new HashSet<string>();
            int fewest = 0;
            for (int length = 2; length <= numOfTables && paths.Count > 0; length++)
            {
                if (fewest != 0 && (!_isExhaustive || length > fewest + 1))
                {
                    break;
                }
                var grownPaths = new List<JoinPath>();
                foreach (var path in paths)
                {
                    foreach (var join in joins)
                    {
                        token.ThrowIfCancellationRequested();
                        int from = join.TableCodes[0], to = join.TableCodes[1];
                        if (path.TableCodes.Contains(to) || (_isChain ? path.TableCodes[path.TableCodes.Count - 1] != from : !path.TableCodes.Contains(from)))
                        {
                            continue;
                        }
                        var grown = new JoinPath();
                        grown.Length = length;
                        grown.TableCodes = new List<int>(path.TableCodes) { to };
                        grown.RelationshipCodes = new List<int>(path.RelationshipCodes) { join.RelationshipCodes[0] };
                        grown.MetaPath = path.MetaPath ?? join.MetaPath;
                        if (!relationshipSets.Add(string.Join(",", grown.RelationshipCodes.OrderBy(c => c))))
                        {
                            continue;
                        }
                        if (!selected.All(grown.TableCodes.Contains))
                        {
                            grownPaths.Add(grown);
                        }
                        else if (fewest == 0 || length == fewest || IsEveryOtherTableJoinedTwice(grown, selected, joins))
                        {
                            fewest = fewest == 0 ? length : fewest;
                            results.Add(grown);
                        }
                    }
                }
                paths = grownPaths;
            }
            return results;
        }

        private static bool IsEveryOtherTableJoinedTwice(JoinPath path, List<int> selected, List<JoinPath> joins)
        {
            foreach (int table in path.TableCodes.Except(selected))
            {
                int count = path.RelationshipCodes.Count(code => joins.Any(j => j.RelationshipCodes[0] == code && j.TableCodes.Contains(table)));
                if (count < 2)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
