using System.Collections.Generic;
using System.Linq;
using Api = Telmetra.Data.Api;

namespace Telmetra.Data
{
    public static class ApiHelper
    {
        public const int BatchSize = 100;

        /// <summary>
        /// The dictionary's values in lists of BatchSize, the last one holding the rest.
        /// </summary>
        public static IEnumerable<List<Api.RestoreFile>> SplitList(Dictionary<string, Api.RestoreFile> files)
        {
            List<Api.RestoreFile> all = files.Values.ToList();
            for (int i = 0; i < all.Count; i += BatchSize)
                yield return all.GetRange(i, System.Math.Min(BatchSize, all.Count - i));
        }
    }
}
