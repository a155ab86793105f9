/*
 * Each join-path algorithm's contract: a name, and an asynchronous path search over a
 * comma-separated table list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZigZags
{
    public interface IZigZag
    {
        string AlgorithmName { get; }

        Task<List<JoinPath>> ProcessAsync(string tableList, int numOfTables, string riFilePath, List<JoinPath> joinPaths, CancellationToken token);
    }
}
