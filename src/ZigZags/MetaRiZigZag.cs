using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ZigZags
{
    /// <summary>
    /// The algorithms that read the relationships from Meta_RI.txt (one line per relationship and
    /// direction: field 0 the relationship, 3 and 7 its two tables) and return each path as
    /// MetaPath: the line of its first join, field 0 extended by ",JC,{table},ON,{relationship}"
    /// for each further join, fields 9 to 12 the path's tables, their count, the first and the last.
    /// </summary>
    public abstract class MetaRiZigZag : ZigZag
    {
        protected MetaRiZigZag(string algorithmName, bool isChain = false, bool isReverse = false, bool isExhaustive = false, bool isAllInOne = false)
            : base(algorithmName, isChain, isReverse, isExhaustive, isAllInOne)
        {
        }

        protected override List<JoinPath> Process(List<int> tables, int numOfTables, string riFilePath, List<JoinPath> joinPaths, CancellationToken token)
        {
            var enabled = new HashSet<int>(joinPaths.Select(jp => jp.RelationshipCodes[0]));
            var joins = new List<JoinPath>();
            foreach (var line in File.ReadAllLines(riFilePath))
            {
                var fields = line.Split(';');
                int code = int.Parse(fields[0]);
                if (enabled.Contains(code))
                {
                    joins.Add(new JoinPath { Length = 2, TableCodes = new List<int> { int.Parse(fields[3]), int.Parse(fields[7]) }, RelationshipCodes = new List<int> { code }, MetaPath = line });
                }
            }

            var results = this.Search(tables, numOfTables, joins, token);
            foreach (var path in results)
            {
                var fields = path.MetaPath.Split(';');
                for (int i = 2; i < path.TableCodes.Count; i++)
                {
                    fields[0] += string.Format(",JC,{0},ON,{1}", path.TableCodes[i], path.RelationshipCodes[i - 1]);
                }
                fields[9] = string.Join(",", path.TableCodes);
                fields[10] = path.TableCodes.Count.ToString();
                fields[11] = path.TableCodes[0].ToString();
                fields[12] = path.TableCodes[path.TableCodes.Count - 1].ToString();
                path.MetaPath = string.Join(";", fields);
            }
            return results;
        }
    }
}
