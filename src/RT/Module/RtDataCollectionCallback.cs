/*
 * Supplies the data-collection service with RT-specific settings: a failed database write is
 * reported as a DBFailed event from the RT module, and tables are prefixed with the RT module
 * name. The SQL update script path and the database name are fixed.
 */
using Torrozo.Common.Util;
using Torrozo.Core.RT.DataCollection;
using Torrozo.Core.RT.Event;
using Torrozo.Hestia.Common;

namespace Torrozo.RT.Module
{
    class RtDataCollectionCallback:IDataCollectionCallback
    {
        public void PostDBFailedEvent()
        {
            EV.PostMessage(ModuleName.RT.ToString(), EventEnum.DBFailed, ModuleNameString.ToCstring(ModuleName.RT));
        }

        public string GetSqlUpdateFile()
        {
            return PathManager.GetCfgDir() + "SqlUpdate.sql";
        }

        public string GetDataTablePrefix()
        {
            return ModuleName.RT.ToString();
        }

        public string GetDBName()
        {
            return "hestiaplusdb";
        }
    }
}
