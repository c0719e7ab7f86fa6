// Stand-in for the LanmeLio UI kit's WMI access (namespace LanmeLio.Kit), which is not in this
// repository and can't be had, and for WMI itself, which Mono can't serve: written from its callers.
// The machine's WMI instances come from the file STUB_HOST/wmi.xml:
//   <Wmi>
//     <Namespace Name="root\cimv2">
//       <Win32_BIOS Manufacturer="..." ReleaseDate="20200812000000.000000+000" />
//       <Win32_SystemEnclosure ChassisTypes="3" />
//     </Namespace>
//   </Wmi>
// one element per instance, named by its class, with its properties as attributes; an array such
// as ChassisTypes is its numbers separated by spaces. Where STUB_HOST is unset or the file is
// missing or unreadable, every query has no rows; a damaged file throws, as a broken WMI does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace LanmeLio.Kit
{
    public static class Wmi
    {
        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+(?<props>\w+(\s*,\s*\w+)*)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<key>\w+)\s*=\s*'(?<val>[^']*)')?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The first row of a query in root\cimv2, or null.</summary>
        public static IDictionary<string, object> First(string wql)
        {
            return Query(@"root\cimv2", wql, 5000).FirstOrDefault();
        }

        /// <summary>
        /// Answers SELECT props FROM Class [WHERE Prop='value'] in a namespace; names and the compared
        /// value match case-insensitively, as in WMI. timeoutMs bounds a WMI call on Windows; reading
        /// the file needs no bound.
        /// </summary>
        public static List<IDictionary<string, object>> Query(string ns, string wql, int timeoutMs)
        {
            var m = Wql.Match(wql);
            if (!m.Success) throw new ArgumentException("The WMI stand-in answers only SELECT props FROM Class [WHERE Prop='value']: " + wql, "wql");
            var props = m.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
            string cls = m.Groups["cls"].Value, key = m.Groups["key"].Success ? m.Groups["key"].Value : null;

            var rows = new List<IDictionary<string, object>>();
            var space = Namespaces().FirstOrDefault(n => string.Equals((string)n.Attribute("Name"), ns, StringComparison.OrdinalIgnoreCase));
            if (space == null) return rows;
            foreach (var inst in space.Elements().Where(e => e.Name.LocalName.Equals(cls, StringComparison.OrdinalIgnoreCase)))
            {
                if (key != null && !string.Equals(Attr(inst, key), m.Groups["val"].Value, StringComparison.OrdinalIgnoreCase)) continue;
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in props) row[p] = Attr(inst, p);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>The property as text, or null (also for a null row).</summary>
        public static string Str(IDictionary<string, object> row, string name)
        {
            object v;
            return row != null && row.TryGetValue(name, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        /// <summary>An array property's numbers, or null (also for a null row or a value that is no list of numbers).</summary>
        public static long[] Longs(IDictionary<string, object> row, string name)
        {
            var s = Str(row, name);
            if (s == null) return null;
            var parts = s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new long[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!long.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i])) return null;
            return values;
        }

        private static string Attr(XElement inst, string name)
        {
            return inst.Attributes().Where(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))
                       .Select(a => a.Value).FirstOrDefault();
        }

        // Read anew on every call: STUB_HOST may change.
        private static IEnumerable<XElement> Namespaces()
        {
            var host = Environment.GetEnvironmentVariable("STUB_HOST");
            if (string.IsNullOrEmpty(host)) return Enumerable.Empty<XElement>();
            try
            {
                return XDocument.Load(Path.Combine(host, "wmi.xml")).Root.Elements("Namespace").ToList();
            }
            catch (IOException) { return Enumerable.Empty<XElement>(); }
            catch (UnauthorizedAccessException) { return Enumerable.Empty<XElement>(); }
            catch (XmlException e) { throw new InvalidOperationException("WMI is not working: " + e.Message, e); }
        }
    }
}
