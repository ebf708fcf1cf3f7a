/*
 * Stores recipes and sequences as plain text files under the Recipes folder of the config folder,
 * mapping each name to a path through FileName. Read and Write log IO exceptions and report them
 * as an empty string or false, so callers cannot tell a missing recipe from an unreadable one.
 * CheckRecipe validates recipe XML separately and is not called by the load or save methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Torrozo.Common.Util;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.RecipeCenter
{
    /// <summary>
    /// Recipes (*.rcp) and sequences (*.seq) as files under the recipe folder in the config
    /// folder; a name may hold sub folders.
    /// </summary>
    public class RecipeFileManager : Singleton<RecipeFileManager>
    {
        private static string FileName(string name, string extension)
        {
            // A backslash in the name becomes the platform separator: "Etch\Main" maps to
            // Config/Recipes/Etch/Main.rcp.
            return PathManager.GetCfgDir() + "Recipes" + Path.DirectorySeparatorChar + name.Replace('\\', Path.DirectorySeparatorChar) + extension;
        }

        private static string Read(string file)
        {
            try
            {
                return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
                return string.Empty;
            }
        }

        private static bool Write(string file, string content)
        {
            try
            {
                // The name's sub folders are created before writing, and an existing file is
                // overwritten.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, content);
                return true;
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string when the recipe does not exist.
        /// </summary>
        public string LoadRecipe(string chamberId, string recipeName, bool needValidation)
        {
            return Read(FileName(recipeName, ".rcp"));
        }

        /// <summary>
        /// The content must parse, hold at least one step, and every step needs a positive Time in
        /// seconds; each problem is one line.
        /// </summary>
        public bool CheckRecipe(string chamberId, string content, out List<string> reason)
        {
            reason = new List<string>();
            var doc = new XmlDocument();
            try
            {
                // An empty string, which LoadRecipe returns for a missing recipe, fails here as
                // invalid XML and becomes the only reason reported.
                doc.LoadXml(content);
            }
            catch (XmlException ex)
            {
                reason.Add("Recipe is not valid XML: " + ex.Message + "\r\n");
                return false;
            }
            var steps = doc.SelectNodes("/TableRecipeData/Step").Cast<XmlElement>().ToList();
            // With no steps the loop adds nothing, so the method returns false with that single
            // reason.
            if (steps.Count == 0)
                reason.Add("Recipe has no step\r\n");
            for (int i = 0; i < steps.Count; i++)
            {
                double time;
                // Time is parsed with the invariant culture: "1.5" passes, while "1,5", "0" and
                // "-2" each add a reason, with steps numbered from 1.
                if (!double.TryParse(steps[i].GetAttribute("Time"), NumberStyles.Float, CultureInfo.InvariantCulture, out time) || time <= 0)
                    reason.Add(string.Format("Step {0}: invalid time '{1}'\r\n", i + 1, steps[i].GetAttribute("Time")));
            }
            return reason.Count == 0;
        }

        public bool SaveAsRecipe(string chamberId, string recipeName, string content)
        {
            return Write(FileName(recipeName, ".rcp"), content);
        }

        public List<string> GetSequenceNameList()
        {
            string dir = PathManager.GetCfgDir() + "Recipes";
            Directory.CreateDirectory(dir);
            // Names are relative to the Recipes folder and have no ".seq": Recipes/A/B.seq gives
            // "A/B" with the platform separator, which FileName accepts back.
            return Directory.GetFiles(dir, "*.seq", SearchOption.AllDirectories)
                .Select(f => f.Substring(dir.Length + 1, f.Length - dir.Length - 5)).OrderBy(x => x).ToList();
        }

        public string GetSequence(string sequenceName, bool needValidation)
        {
            return Read(FileName(sequenceName, ".seq"));
        }

        public bool SaveSequence(string sequenceName, string content, bool notifyUI)
        {
            return Write(FileName(sequenceName, ".seq"), content);
        }

        public bool DeleteSequence(string sequenceName)
        {
            string file = FileName(sequenceName, ".seq");
            // A missing file returns false without touching the disk.
            if (!File.Exists(file))
                return false;
            File.Delete(file);
            return true;
        }

        public bool CheckSequenceFileExist(string sequenceName)
        {
            return File.Exists(FileName(sequenceName, ".seq"));
        }
    }
}
