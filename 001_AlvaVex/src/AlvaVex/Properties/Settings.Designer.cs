using PribeNex;
using AlvaVex;

namespace AlvaVex.Properties {
    /// <summary>
    ///   Stellt ein stark typisiertes Einstellungsobjekt bereit.
    ///   Ereignishandler zum Abfangen von Einstellungsereignissen können
    ///   mithilfe der Menüoption "Ereignisse" im "Einstellungen"-Designer
    ///   ebenfalls hier hinzugefügt werden:
    ///  - Das SettingChanging-Ereignis wird ausgelöst, bevor
    ///    der Wert einer Einstellung geändert wird.
    ///  - Das PropertyChanged-Ereignis wird nach dem Ändern eines Einstellungswerts ausgelöst.
    ///  - Das SettingsLoaded-Ereignis wird nach dem Laden der Einstellungswerte ausgelöst.
    ///  - Das SettingsSaving-Ereignis wird vor dem Speichern von Einstellungswerten ausgelöst.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.5.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("255, 255, 255")]
        public global::System.Drawing.Color ApplicationsColor {
            get {
                return ((global::System.Drawing.Color)(this["ApplicationsColor"]));
            }
            set {
                this["ApplicationsColor"] = value;
            }
        }
    }
}
