/*
 * Translates display strings using exact entries and templates with numbered slots like "{0}". Add
 * validates an entry and either stores it in the exact table or compiles the key into an anchored
 * regex ranked by literal length. Translate checks the exact table, then a cache, then the first
 * matching template, and translates each captured slot recursively.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace BazaarCasino
{
    public sealed class TranslationCatalog
    {
        static readonly Regex Slot = new Regex("\\{([0-9]+)\\}", RegexOptions.CultureInvariant);
        readonly Dictionary<string,string> exact = new Dictionary<string,string>(StringComparer.Ordinal);
        readonly List<Pattern> patterns = new List<Pattern>();
        readonly Dictionary<string,string> cache = new Dictionary<string,string>(StringComparer.Ordinal);
        sealed class Pattern { public string key; public Regex regex; public string value; public int weight; }
        public bool Add(string key,string value)
        {
            // Null or empty keys, null values and oversized text are refused with false, leaving
            // the catalog unchanged.
            if(string.IsNullOrEmpty(key) || value==null || key.Length>4096 || value.Length>16384) return false;
            string[] SlotsOf(string text) => Slot.Matches(text).Cast<Match>().Select(m=>m.Value).Distinct().OrderBy(s=>s).ToArray();
            var keySlots=SlotsOf(key); var valueSlots=SlotsOf(value);
            // Key and value must use the same set of distinct slots, so every capture is placed
            // and every slot in the value has a capture.
            if(!keySlots.SequenceEqual(valueSlots)) return false;
            if(keySlots.Any(slot=>!int.TryParse(slot.Substring(1,slot.Length-2),out var number) || number>31)) return false;
            // Every accepted key clears the cache, because any new entry can change results cached
            // earlier.
            cache.Clear(); patterns.RemoveAll(p=>p.key==key); exact.Remove(key);
            // A key equal to its value only removes any earlier entry, so that text then passes
            // through unchanged.
            if(key==value) return true;
            if(keySlots.Length==0) { exact[key]=value; return true; }
            // Templates need at least three literal characters; "{0} x" leaves " x", only two, and
            // is refused.
            if(keySlots.Length>32 || Slot.Replace(key,"").Length<3) return false;
            var expression=new StringBuilder("\\A"); var seen=new List<int>(); int position=0;
            foreach(Match slot in Slot.Matches(key))
            {
                expression.Append(Regex.Escape(key.Substring(position,slot.Index-position)));
                int index=int.Parse(slot.Groups[1].Value,CultureInfo.InvariantCulture);
                // A slot repeated in the key becomes a backreference, so both places must hold the
                // same text.
                if(seen.Contains(index)) expression.Append("\\k<p"+index+">");
                else { expression.Append("(?<p"+index+">.*?)"); seen.Add(index); }
                position=slot.Index+slot.Length;
            }
            expression.Append(Regex.Escape(key.Substring(position))).Append("\\z");
            patterns.Add(new Pattern{key=key,regex=new Regex(expression.ToString(),RegexOptions.CultureInvariant|RegexOptions.Singleline,TimeSpan.FromMilliseconds(10)),value=value,weight=Slot.Replace(key,"").Length});
            // Heaviest first, so the template with the most fixed text wins when several match.
            patterns.Sort((a,b)=>b.weight.CompareTo(a.weight));
            return true;
        }
        public string Translate(string source) { return Translate(source,0); }
        string Translate(string source,int depth)
        {
            if(string.IsNullOrEmpty(source) || depth>4) return source;
            if(exact.TryGetValue(source,out var direct)) return direct;
            if(cache.TryGetValue(source,out var cached)) return cached;
            string result=source;
            foreach(var pattern in patterns)
            {
                Match match;
                try { match=pattern.regex.Match(source); } catch(RegexMatchTimeoutException) { continue; }
                // Example: key "Pay {0} gold" with value "Payer {0} or" turns "Pay 50 gold" into
                // "Payer 50 or", after "50" itself goes through Translate.
                if(match.Success) { result=Slot.Replace(pattern.value,m=>Translate(match.Groups["p"+m.Groups[1].Value].Value,depth+1)); break; }
            }
            // Results of recursive calls are cached too; the cache is emptied once it holds 2048
            // entries.
            if(cache.Count>=2048) cache.Clear();
            cache[source]=result; return result;
        }
    }
}
