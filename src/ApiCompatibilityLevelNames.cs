/*
 * Maps API compatibility level keys to display names and, for subset levels only, to the display
 * name of the matching full level.
 */
using System.Collections.Generic;

namespace AlreTro
{
    class ApiCompatibilityLevelNames
    {
        public struct ApiLevelNameResolution
        {
            public string ApiLevelName;
            public string ApiFullLevelName;
        }

        static readonly Dictionary<string, string> _apiLevelNames;
        static readonly Dictionary<string, string> _apiSubsetToFull;

        static ApiCompatibilityLevelNames()
        {
            _apiLevelNames = new Dictionary<string, string>();
            _apiLevelNames.Add("NET_2_0_Subset", ".NET 2.0 Subset");
            _apiLevelNames.Add("NET_2_0", ".NET 2.0");

            _apiSubsetToFull = new Dictionary<string, string>();
            _apiSubsetToFull.Add("NET_2_0_Subset", "NET_2_0");
        }

        /// <summary>
        /// A key missing from _apiLevelNames throws KeyNotFoundException. Example: "NET_2_0_Subset"
        /// gives ".NET 2.0 Subset" with full name ".NET 2.0", while "NET_2_0" gives ".NET 2.0" and
        /// leaves ApiFullLevelName null.
        /// </summary>
        public static ApiLevelNameResolution GetApiLevelNames(string apiLevel)
        {
            var result = new ApiLevelNameResolution
            {
                ApiLevelName = _apiLevelNames[apiLevel],
            };
            if (_apiSubsetToFull.ContainsKey(apiLevel))
                result.ApiFullLevelName = _apiLevelNames[_apiSubsetToFull[apiLevel]];
            return result;
        }
    }
}
