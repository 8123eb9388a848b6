// Stand-in for ChangeHistory of the maker's Azotus library, which is not available: it keeps the
// program's version history, numbered Version.Release.Modification, in a JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Azotus
{
    public class ChangeHistory
    {
        public class ChangeDetails
        {
            public DateTime Date { get; set; }
            public string Description { get; set; }
            public string VRM { get; set; }

            public override string ToString()
            {
                return Date.ToString("yyyy-MM-dd") + VRM + " " + Description;
            }
        }

        public List<ChangeDetails> lstModHist = new List<ChangeDetails>();

        public int Count { get { return lstModHist.Count; } }

        public ChangeHistory(string appName)
        {
            // The history saved earlier is read back, so only the newer entries get added.
            string fileName = appName + "-ModHist.json";
            if (File.Exists(fileName))
            {
                lstModHist = JsonSerializer.Deserialize<List<ChangeDetails>>(File.ReadAllText(fileName));
            }
        }

        /// <summary>
        /// level 0 raises the modification, 1 the release and 2 the version; the parts after the
        /// raised one go back to 0. The first entry is 1.0.0.
        /// </summary>
        public void Add(DateTime date, string description, int level = 1)
        {
            int[] vrm = { 1, 0, 0 };
            if (lstModHist.Count > 0)
            {
                vrm = lstModHist[lstModHist.Count - 1].VRM.Substring(2).Split('.').Select(int.Parse).ToArray();
                vrm[2 - level]++;
                for (int i = 3 - level; i < 3; i++) vrm[i] = 0;
            }
            lstModHist.Add(new ChangeDetails { Date = date, Description = description, VRM = " V" + string.Join(".", vrm) });
        }

        public void Save(string fileName)
        {
            File.WriteAllText(fileName, JsonSerializer.Serialize(lstModHist, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
