/*
 * Binds the watcher's Settings section to this class. Its CRUD.Models list is what the model
 * reloader reads.
 */
using SAL.API;

namespace GarsaTec.Settings
{
    public class SettingsConfig
    {
        public CRUDConfig CRUD { get; set; }
        
        public string ConnectionName { get; set; }

        public static SettingsConfig Init(IConfigWatcher watcher)
        {
            return JHelper.ConvertValue<SettingsConfig>(watcher.GetSection("Settings"));
        }
    }
}
