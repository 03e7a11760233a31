/*
 * Keeps the latest scan results per page number in a process-wide dictionary shared between pages.
 * Put stores a copy of the list, so later changes to the caller's list do not appear here,
 * although the CatalogItem objects themselves are shared.
 */
using System.Collections.Generic;
using DllFix.Core;

namespace DllFix.Ui
{
    /// <summary>跨页共享的扫描缓存。</summary>
    public static class ScanStore
    {
        private static readonly Dictionary<int, List<CatalogItem>> Map = new Dictionary<int, List<CatalogItem>>();

        public static void Put(int page, List<CatalogItem> items)
        {
            if (page < 0 || items == null) return;
            Map[page] = new List<CatalogItem>(items);
        }

        public static List<CatalogItem> Get(int page)
        {
            List<CatalogItem> v;
            return Map.TryGetValue(page, out v) ? v : null;
        }

        public static void Drop(int page) { Map.Remove(page); }
    }
}
