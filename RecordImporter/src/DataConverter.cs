/*
 * Remembers field, search value and match triples so that a match found once can be looked up
 * again.
 */
using System.Collections.Generic;

namespace RecordImporter
{
    class MatchedItem
    {
        public string Field { get; set; }
        public string Search { get; set; }
        public string Match { get; set; }
    }
    class DataConverter
    {
        List<MatchedItem> matchedItems = new List<MatchedItem>();
        /// <summary>
        /// Writes the first match stored for the field and search pair into match and returns true;
        /// AddMatch keeps duplicates, so a later match for the same pair is never returned. On a
        /// miss, match is left as it was.
        /// </summary>
        public bool LookupMatch(string field, string searchVal, ref string match)
        {
            var returnVal = false;
            if(matchedItems.Exists(_ => _.Search == searchVal && _.Field == field))
            {
                match = matchedItems.Find(_ => _.Search == searchVal && _.Field == field).Match;
                returnVal = true;
            }
            return returnVal;
        }
        public void AddMatch(string field, string searchVal, string match)
        {
            MatchedItem mi = new MatchedItem()
            {
                Field = field,
                Search = searchVal,
                Match = match
            };
            matchedItems.Add(mi);
        }
    }
}
