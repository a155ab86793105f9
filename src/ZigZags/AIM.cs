using System.Collections.Generic;
using System.Threading;

namespace ZigZags
{
    /// <summary>
    /// All in memory: the relationships come from the join paths, the search starts at the first
    /// selected table and each step may start from any table of the path.
    /// </summary>
    public class AIM : ZigZag
    {
        public AIM()
            : base("AIM")
        {
        }

        protected override List<JoinPath> Process(List<int> tables, int numOfTables, string riFilePath, List<JoinPath> joinPaths, CancellationToken token)
        {
            var joins = new List<JoinPath>();
            foreach (var jp in joinPaths)
            {
                joins.Add(jp);
                joins.Add(new JoinPath { Length = 2, TableCodes = new List<int> { jp.TableCodes[1], jp.TableCodes[0] }, RelationshipCodes = jp.RelationshipCodes });
            }
            return this.Search(tables, numOfTables, joins, token);
        }
    }
}
