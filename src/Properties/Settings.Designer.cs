namespace VELLENO.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.ConnectionString)]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Dsn=SQLite3 Datasource;database=D:\\Development\\IMS聊天系统\\IMS聊天系统\\VELLENO\\Data\\ZALTENIA.d" +
            "b;stepapi=0;syncpragma=NORMAL;notxn=0;timeout=100000;shortnames=0;longnames=0;no" +
            "creat=0;nowchar=0;fksupport=0;oemcp=0;bigint=0;jdconv=0")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string ZALTENIA_dbConnectionString {
            get {
                return ((string)(this["ZALTENIA_dbConnectionString"]));
            }
        }
    }
}
