// Stand-in for the OSIsoft AF SDK: element search over the AF tree in memory (see PISystemData).
// Only Name:pattern terms are understood.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using OSIsoft.AF.Asset;

namespace OSIsoft.AF.Search
{
    public sealed class AFElementSearch
    {
        readonly AFDatabase m_database;
        readonly List<Regex> m_namePatterns = new();

        /// <summary>
        /// The query holds space-separated Name:pattern terms, quotes optional, with * and ?
        /// wildcards; all must match, and an empty query matches every element.
        /// </summary>
        public AFElementSearch(AFDatabase database, string name, string query)
        {
            m_database = database;
            foreach (var term in (query ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!term.StartsWith("Name:", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException($"The search term '{term}' is not supported; the AF SDK stand-in knows only Name:pattern.");
                var pattern = Regex.Escape(term.Substring("Name:".Length).Trim('"', '\'')).Replace(@"\*", ".*").Replace(@"\?", ".");
                m_namePatterns.Add(new Regex($"^{pattern}$", RegexOptions.IgnoreCase));
            }
        }

        /// <summary>
        /// Every matching element of the database's tree, depth first, after the first startIndex
        /// matches.
        /// </summary>
        public IEnumerable<AFElement> FindObjects(int startIndex, bool fullLoad, int pageSize) =>
            DepthFirst(m_database.Elements).Where(e => m_namePatterns.All(p => p.IsMatch(e.Name))).Skip(startIndex);

        static IEnumerable<AFElement> DepthFirst(AFElements elements) =>
            elements.SelectMany(e => DepthFirst(e.Elements).Prepend(e));
    }
}
