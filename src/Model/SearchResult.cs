using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xceed.Wpf.Toolkit;
using ZigZags;

namespace JustQuery.Model
{
    internal class SearchResult
    {
        public int NumOfJoins { get; set; }
        public string Title { get; set; }
        public string Query { get; set; }
        public System.Windows.Documents.FlowDocument ColorCodedQuery { get; set; }

        public static bool IsWaitForAll = false;
        public static bool IsFCEnabled = false;
        public static bool IsRCEnabled = false;
        public static bool IsFZEnabled = false;
        public static bool IsRZEnabled = false;
        public static bool IsFEEnabled = false;
        public static bool IsREEnabled = false;
        public static bool IsAIOEnabled = false;
        public static bool IsAIMEnabled = true;
        /// <summary>
        /// True only when AIM is the sole enabled algorithm flag.
        /// </summary>
        public static bool IsOnlyAimEnabled
        {
            get { return (IsAIMEnabled && !IsAIOEnabled && !IsFCEnabled && !IsRCEnabled && !IsFZEnabled && !IsRZEnabled && !IsFEEnabled && !IsREEnabled); } 
        }

        public JoinPath Path { get; set; }

        public string ColumnList { get; set; }

        public string AlgorithmName { get; set; }

        

        /// <summary>
        /// Runs the search on a worker thread. The caller's token cancels the wait and makes the
        /// search return null.
        /// </summary>
        public static Task<List<SearchResult>> SearchJoinsUsingZigZagsAsync(List<Column> columnList, string riFilePath, Project proj, CancellationToken cancellationToken)
        {
            return Task.Run(() => SearchJoinsUsingZigZags(columnList, riFilePath, proj, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Returns null for an empty column list or on cancellation. Otherwise it returns at least
        /// one result: a single-table result, a "cannot join" result with a null Path, or the found
        /// paths.
        /// </summary>
        private static List<SearchResult> SearchJoinsUsingZigZags(List<Column> columnList, string riFilePath, Project proj, CancellationToken cancellationToken)
        {
            if (columnList.Count == 0)
            {
                return null;
            }

            var dbap = proj.DbAccessProvider;

            // Distinct table codes in the order the columns first reach them, e.g. tables 3, 7, 3
            // give "3,7".
            List<int> tableCodes = new List<int>();

            foreach (var col in columnList)
            {
                Table t = proj.GetTableContainingColumn(col);
                if (t == null)
                {
                    // Every selected column must belong to a table in the project.
                    throw new InvalidOperationException("Unexpected error, invalid state.");
                }
                if (!tableCodes.Contains(t.Code))
                {
                    tableCodes.Add(t.Code);
                }

            }
            string tableList = String.Join(",", tableCodes);
            List<SearchResult> joinPathList = new List<SearchResult>();

            string columnListStr = Helpers.GetColumnListString(proj, columnList);

            // A single table needs no join, so no algorithm is run.
            if (tableCodes.Count == 1)
            {
                var table = proj.GetTableFromCode(tableCodes[0]);
                var searchRes = new SearchResult();
                searchRes.NumOfJoins = 1;
                searchRes.Title = table.Name;
                searchRes.ColumnList = columnListStr;
                var jp = new JoinPath();
                jp.Length = 1;
                jp.TableCodes = new List<int>(1);
                jp.TableCodes.Add(table.Code);
                searchRes.Path = jp;
                
                joinPathList.Add(searchRes);
                return joinPathList;
            }

            // Counts tables across all catalogs, not only the selected ones.
            int numOfTables = 0;
            foreach (var c in proj.Catalogs)
            {
                numOfTables += c.Tables.Count;
            }

            List<IZigZag> zigzagList = new List<IZigZag>();

            if (IsAIMEnabled)
            {
                zigzagList.Add(new AIM());
            }

            if (IsAIOEnabled)
            {
                zigzagList.Add(new AIO());
            }
            
            if (IsFCEnabled)
            {
                zigzagList.Add(new FC());
            }
            if (IsRCEnabled)
            {
                zigzagList.Add(new RC());
            }

            if (IsFZEnabled)
            {
                zigzagList.Add(new FZ());
            }
            if (IsRZEnabled)
            {
                zigzagList.Add(new RZ());
            }

            if (IsFEEnabled)
            {
                zigzagList.Add(new FE());
            }
            if (IsREEnabled)
            {
                zigzagList.Add(new RE());
            }

            List<Task<List<JoinPath>>> pathTaskList = new List<Task<List<JoinPath>>>();

            // This internal source lets the search stop the remaining algorithms once one finds a
            // path. It is separate from the caller's token.
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            try
            {
                foreach (IZigZag z in zigzagList)
                {
                    // One task per algorithm, in zigzagList order; the index loop below relies on
                    // this. Each call builds its own relationship list.
                    pathTaskList.Add(z.ProcessAsync(tableList, numOfTables, riFilePath, GetJoinPathList(proj), tokenSource.Token));
                }

                if (IsWaitForAll)
                {
                    Task.WaitAll(pathTaskList.ToArray(), cancellationToken);
                }
                else
                {
                    // wait for the first algorithm that finds a join, or for all when none does
                    var runningTasks = new List<Task<List<JoinPath>>>(pathTaskList);
                    do
                    {
                        // WaitAny returns an index into the snapshot array, which matches
                        // runningTasks at that moment.
                        runningTasks.RemoveAt(Task.WaitAny(runningTasks.ToArray(), cancellationToken));
                    }
                    while (runningTasks.Count > 0 && !pathTaskList.Exists(t => t.Status == TaskStatus.RanToCompletion && t.Result != null && t.Result.Count > 0));
                    // Results below are read only from tasks that already ran to completion, so
                    // the rest are simply cancelled.
                    tokenSource.Cancel();
                }

                bool noResult = true;
                foreach (var t in pathTaskList)
                {
                    if (t.Status == TaskStatus.RanToCompletion && t.Result != null && t.Result.Count > 0)
                    {
                        noResult = false;
                        break;
                    }
                }

                if (noResult)
                {
                    SearchResult res = new SearchResult();
                    res.Path = null;
                    res.NumOfJoins = 0;
                    res.Title = "A SQL join cannot be formed.\nOne or more of the selected Tables does not have ATLEAST one connection defined between them.";
                    res.ColumnList = columnListStr;
                    joinPathList.Add(res);
                    return joinPathList;
                }


                int index = 0;
                // Tasks are visited in enabled order, not finishing order. Without IsWaitForAll,
                // only the first task in that order with results is used.
                foreach (var t in pathTaskList)
                {
                    
                    if (t.Status == TaskStatus.RanToCompletion && t.Result != null && t.Result.Count > 0)
                    {
                        foreach (JoinPath p in t.Result)
                        {
                            if (!string.IsNullOrEmpty(p.MetaPath))
                            {
                                // MetaPath fields are separated by ';'. Field 0 is a comma list in
                                // which a "JC" entry is followed by a table code and an "ON" entry
                                // by a relationship code. Field 9 is a comma list of table codes
                                // that needs at least two entries.
                                string[] metapathData = p.MetaPath.Split(';');

                                string[] joinList = metapathData[0].Split(',');
                                string[] pathTableList = metapathData[9].Split(',');

                                p.Length = pathTableList.Length;
                                p.TableCodes = new List<int>(p.Length);
                                p.RelationshipCodes = new List<int>();
                                p.TableCodes.Add(int.Parse(pathTableList[0]));
                                p.TableCodes.Add(int.Parse(pathTableList[1]));
                                for (int i = 0; i < joinList.Length; i++)
                                {
                                    string str = joinList[i];
                                    if (i == 0)
                                    {
                                        p.RelationshipCodes.Add(int.Parse(joinList[i]));
                                    }

                                    if (str == "JC")
                                    {
                                        p.TableCodes.Add(int.Parse(joinList[++i]));
                                    }
                                    else if (str == "ON")
                                    {
                                        p.RelationshipCodes.Add(int.Parse(joinList[++i]));
                                    }
                                }
                            }

                            System.Text.StringBuilder sbSr = new System.Text.StringBuilder();
                            foreach(int code in p.TableCodes)
                            {
                                var tbl = proj.GetTableFromCode(code);
                                if(sbSr.Length > 0)
                                {
                                    sbSr.Append(" --> ");
                                }
                                sbSr.Append(tbl.Name);
                            }

                            string title = sbSr.ToString();

                            // Paths with the same table sequence merge into one result, and the
                            // algorithm names are joined with commas, e.g. "AIM,FC".
                            var srLookUp = joinPathList.Find(r => r.Title == title);
                            if (srLookUp == null)
                            {
                                srLookUp = new SearchResult();
                                srLookUp.Title = title;
                                srLookUp.Path = p;
                                srLookUp.NumOfJoins = p.TableCodes.Count;
                                srLookUp.AlgorithmName = zigzagList[index].AlgorithmName;
                                srLookUp.ColumnList = columnListStr;
                                joinPathList.Add(srLookUp);
                            }
                            else
                            {
                                srLookUp.AlgorithmName = string.Format("{0},{1}", srLookUp.AlgorithmName, zigzagList[index].AlgorithmName);
                            }
                        }

                        if (!IsWaitForAll)
                        {
                            break;
                        }
                    }
                    index++;
                }

                // Fewest tables first. List.Sort is not stable, so results with equal counts may
                // change order.
                joinPathList.Sort(delegate(SearchResult sr1, SearchResult sr2)
                {
                    if (sr1.NumOfJoins > sr2.NumOfJoins)
                    {
                        return 1;
                    }
                    else if (sr1.NumOfJoins < sr2.NumOfJoins)
                    {
                        return -1;
                    }
                    else
                    {
                        return 0;
                    }
                });

                return joinPathList;
            }
            catch (OperationCanceledException)
            {
                tokenSource.Cancel();
            }
            return null;
        }

        /// <summary>
        /// One two-table path per enabled relationship. Disabled relationships are never offered to
        /// the algorithms.
        /// </summary>
        private static List<JoinPath> GetJoinPathList(Project p)
        {
            var joinPathList = new List<JoinPath>();
            
            foreach(var r in p.Relationships)
            {
                if(r.IsEnabled)
                {
                    var jp = new JoinPath();
                    jp.Length = 2;
                    jp.TableCodes = new List<int>(jp.Length);
                    jp.TableCodes.Add(r.Table1.Code);
                    jp.TableCodes.Add(r.Table2.Code);

                    jp.RelationshipCodes = new List<int>(r.Conditions.Count);
                    jp.RelationshipCodes.Add(r.Code);

                    joinPathList.Add(jp);
                }
            }

            return joinPathList;
        }
    }
}
