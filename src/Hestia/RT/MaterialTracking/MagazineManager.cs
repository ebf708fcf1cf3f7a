using System.IO;
using Torrozo.Common.Util;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Recipe;

namespace Torrozo.Hestia.RT.MaterialTracking
{
    /// <summary>
    /// Keeps the magazine types the operator saves in the magazine file that MagazineXmlHelper
    /// reads.
    /// </summary>
    public class MagazineManager
    {
        public static string FileName
        {
            get { return PathManager.GetCfgDir() + "Magazine.xml"; }
        }

        /// <summary>
        /// Text that does not parse is refused and the file is left as it was.
        /// </summary>
        public void SaveType(string content)
        {
            new MagazineXmlHelper().Init(content);
            File.WriteAllText(FileName, content);
            LOG.Write("Magazine types saved");
        }
    }
}
