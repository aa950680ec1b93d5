/*
 * Holds the fixed lookup tables the logger picks from: ETW channel name and prefix lists per
 * LoggingApplication value, a map from channel name to provider GUID, and named groups of extra
 * log folders. SelectChannel turns a LoggingApplication into one of the channel lists. A channel's
 * Name is the key that links it to PredefinedGuids. Folder entries give a SpecialFolder name plus
 * a relative path rather than an absolute path, so the final location depends on how that name is
 * resolved at run time.
 */
using System;
using System.Collections.Generic;

namespace LoggingSDK
{
    /// <summary>
    /// Static preset tables. The lists are shared and mutable, so a change made through any
    /// reference affects every later selection. The first list holds the seven QuavilorFlow
    /// channels.
    /// </summary>
    internal class Preset
    {
        // Channel Preset List
        public static List<LogChannelItem> QuavilorFlowApp_Channel = new List<LogChannelItem>()
        {
            new LogChannelItem() {Name = "QuavilorFlowApp_Channel", Prefix ="MultiControl"},
            new LogChannelItem() {Name = "QuavilorFlowConnectionManagerService_Channel", Prefix ="Connection"},
            new LogChannelItem() {Name = "QuavilorFlowCompanionDeviceService_Channel", Prefix ="Companion"},
            new LogChannelItem() {Name = "QuavilorFlowBackgroundTask_Channel", Prefix ="Background"},
            new LogChannelItem() {Name = "QuavilorFlowBiometricService_Channel", Prefix ="Biometric"},
            new LogChannelItem() {Name = "QuavilorSystemAgent_Channel", Prefix ="SystemAgent"},
            new LogChannelItem() {Name = "QuavilorSystemService_Channel", Prefix ="SystemService"},
        };
         
        /// <summary>
        /// Five channels, chosen by SelectChannel for Log_SecondScreen.
        /// </summary>
        public static List<LogChannelItem> SecondScreen_Channels = new List<LogChannelItem>()
        {
            new LogChannelItem() {Name = "MultiControl_Channel", Prefix ="MultiControl" },
            new LogChannelItem() {Name = "MultiControlSettings_Channel", Prefix = "Settings"},  
            new LogChannelItem() {Name = "SecondScreen_Channel", Prefix = "SecondScreen"},
            new LogChannelItem() {Name = "MCFCore_Channel", Prefix ="MCFCore"},
            new LogChannelItem() {Name = "MCFSDK_Channel", Prefix = "MCFSDK"},
        };
        /// <summary>
        /// Like SecondScreen_Channels, but with MCFCore_QuavilorAccountSDK in place of
        /// SecondScreen_Channel.
        /// </summary>
        public static List<LogChannelItem> MultiControl_Channel = new List<LogChannelItem>()
        {
            new LogChannelItem() {Name = "MultiControl_Channel", Prefix ="MultiControl" },
            new LogChannelItem() {Name = "MultiControlSettings_Channel", Prefix = "Settings"},
            new LogChannelItem() {Name = "MCFCore_QuavilorAccountSDK_Channel", Prefix ="MCFCore_SA"},
            new LogChannelItem() {Name = "MCFCore_Channel", Prefix ="MCFCore"},
            new LogChannelItem() {Name = "MCFSDK_Channel", Prefix = "MCFSDK"},
        };

        /// <summary>
        /// Six channels: the five of SecondScreen_Channels followed by
        /// MCFCore_QuavilorAccountSDK_Channel. That is the union of SecondScreen_Channels and
        /// MultiControl_Channel, with no Name repeated.
        /// </summary>
        public static List<LogChannelItem> SecondScreen_MultiControl_Channels = new List<LogChannelItem>()
        {
            new LogChannelItem() {Name = "MultiControl_Channel", Prefix ="MultiControl" },
            new LogChannelItem() {Name = "MultiControlSettings_Channel", Prefix = "Settings"},
            new LogChannelItem() {Name = "SecondScreen_Channel", Prefix = "SecondScreen"},
            new LogChannelItem() {Name = "MCFCore_Channel", Prefix ="MCFCore"},
            new LogChannelItem() {Name = "MCFSDK_Channel", Prefix = "MCFSDK"},
            new LogChannelItem() {Name = "MCFCore_QuavilorAccountSDK_Channel", Prefix ="MCFCore_SA"},
        };

        /// <summary>
        /// Thirteen entries: the seven QuavilorFlow channels plus the six above. No Name repeats,
        /// but the prefix "MultiControl" appears twice, so a prefix alone does not identify a
        /// channel. Every Name here must also be a key in PredefinedGuids.
        /// </summary>
        public static List<LogChannelItem> QuavilorFlow_SecondScreen_MultiControl_Channels = new List<LogChannelItem>()
        {
            new LogChannelItem() {Name = "QuavilorFlowApp_Channel", Prefix ="MultiControl"},
            new LogChannelItem() {Name = "QuavilorFlowConnectionManagerService_Channel", Prefix ="Connection"},
            new LogChannelItem() {Name = "QuavilorFlowCompanionDeviceService_Channel", Prefix ="Companion"},
            new LogChannelItem() {Name = "QuavilorFlowBackgroundTask_Channel", Prefix ="Background"},
            new LogChannelItem() {Name = "QuavilorFlowBiometricService_Channel", Prefix ="Biometric"},
            new LogChannelItem() {Name = "QuavilorSystemAgent_Channel", Prefix ="SystemAgent"},
            new LogChannelItem() {Name = "QuavilorSystemService_Channel", Prefix ="SystemService"},
            new LogChannelItem() {Name = "MultiControl_Channel", Prefix ="MultiControl" },
            new LogChannelItem() {Name = "MultiControlSettings_Channel", Prefix = "Settings"},
            new LogChannelItem() {Name = "SecondScreen_Channel", Prefix = "SecondScreen"},
            new LogChannelItem() {Name = "MCFCore_Channel", Prefix ="MCFCore"},
            new LogChannelItem() {Name = "MCFSDK_Channel", Prefix = "MCFSDK"},
            new LogChannelItem() {Name = "MCFCore_QuavilorAccountSDK_Channel", Prefix ="MCFCore_SA"},
        };



        /// <summary>
        /// Union of MCFCoreLogs, QuavilorAccountLogs and QuavilorSettingsLogs with identical
        /// entries. An edit to a source must be made in both places.
        /// </summary>
        public static List<OtherLog> OtherLogs = new List<OtherLog>()
        {
            new OtherLog(){
                // The name this group of two sources is listed under.
                RelativePath = "MCFCore",
                SourceFolders = new List<SourceLogFolder>(){
                    new SourceLogFolder(){
                        // Both entries in this group set CopyTopFilesOnly to true, so under that
                        // property's rule this Logs folder and its LocalState ancestor are each
                        // taken without their subfolders. Their SpecialFolder value equals
                        // Constants.LocalAppData, so LoggerPath.GetCombinedRelativePath resolves
                        // them under the console user's AppData\Local, not under the running
                        // account's.
                        RelativePath = "Packages\\SAMSUNGELECTRONICSCoLtd.QuavilorContinuityService_wyx1vj98g3asy\\LocalState\\Quavilor\\MCFCore\\Logs",
                        SpecialFolder = "LocalApplicationData",
                        CopyTopFilesOnly = true,
                    },
                    new SourceLogFolder(){
                        RelativePath = "Packages\\SAMSUNGELECTRONICSCoLtd.QuavilorContinuityService_wyx1vj98g3asy\\LocalState",
                        SpecialFolder = "LocalApplicationData",
                        CopyTopFilesOnly = true,
                    }
                }
            },
            new OtherLog(){
                RelativePath = "QuavilorAccount",
                SourceFolders = new List<SourceLogFolder>(){
                    new SourceLogFolder(){
                        // Same two-level shape as the MCFCore group: a Logs folder deep in the
                        // package's LocalState, plus LocalState itself, both top-level only.
                        RelativePath = "Packages\\SAMSUNGELECTRONICSCO.LTD.QuavilorAccount_3c1yjt4zspk6g\\LocalState\\Quavilor\\SAClient\\Logs",
                        SpecialFolder = "LocalApplicationData",
                        CopyTopFilesOnly = true,
                    },
                    new SourceLogFolder(){
                        RelativePath = "Packages\\SAMSUNGELECTRONICSCO.LTD.QuavilorAccount_3c1yjt4zspk6g\\LocalState",
                        SpecialFolder = "LocalApplicationData",
                        CopyTopFilesOnly = true,
                    }
                }
            },
            new OtherLog(){
                RelativePath = "QuavilorSettings",
                SourceFolders = new List<SourceLogFolder>(){
                    new SourceLogFolder(){
                        // CommonApplicationData is not Constants.LocalAppData, so it goes through
                        // GetSpecialFolder's case-sensitive enum parse and then
                        // Environment.GetFolderPath, giving the machine-wide program data folder.
                        // A misspelled name would parse to the default value 0 and land under the
                        // Desktop folder. With CopyTopFilesOnly false, subfolders are included.
                        RelativePath = "Quavilor\\QuavilorSettings",
                        SpecialFolder = "CommonApplicationData",
                        CopyTopFilesOnly = false,
                    }
                }
            },
        };

        /// <summary>
        /// A single-group list with the same values as the first OtherLogs entry. It holds separate
        /// objects, so changing an entry here does not change the one in OtherLogs.
        /// </summary>
        public static List<OtherLog> MCFCoreLogs = new List<OtherLog>()
        {
            new OtherLog(){
                // Must stay identical to the MCFCore entry in OtherLogs.
                RelativePath = "MCFCore",
                SourceFolders = new List<SourceLogFolder>(){
                    new SourceLogFolder(){
                        RelativePath = "Packages\\SAMSUNGELECTRONICSCoLtd.QuavilorContinuityService_wyx1vj98g3asy\\LocalState\\Quavilor\\MCFCore\\Logs",
                        SpecialFolder = "LocalApplicationData",
                        CopyTopFilesOnly = true,
                    },
                    new SourceLogFolder(){
                        RelativePath = "Packages\\SAMSUNGELECTRONICSCoLtd.QuavilorContinuityService_wyx1vj98g3asy\\LocalState",
                        SpecialFolder = "LocalApplicationData",
                        CopyTopFilesOnly = true,
                    }
                }
            },
        };
        /// <summary>
        /// A single-group list matching the QuavilorAccount entry of OtherLogs, built from its own
        /// objects.
        /// </summary>
        public static List<OtherLog> QuavilorAccountLogs = new List<OtherLog>()
        {
            new OtherLog(){
                RelativePath = "QuavilorAccount",
                SourceFolders = new List<SourceLogFolder>(){
                    new SourceLogFolder(){
                        // Keep this path and its LocalState sibling equal to the matching pair in
                        // OtherLogs.
                        RelativePath = "Packages\\SAMSUNGELECTRONICSCO.LTD.QuavilorAccount_3c1yjt4zspk6g\\LocalState\\Quavilor\\SAClient\\Logs",
                        SpecialFolder = "LocalApplicationData",
                        CopyTopFilesOnly = true,
                    },
                    new SourceLogFolder(){
                        RelativePath = "Packages\\SAMSUNGELECTRONICSCO.LTD.QuavilorAccount_3c1yjt4zspk6g\\LocalState",
                        SpecialFolder = "LocalApplicationData",
                        CopyTopFilesOnly = true,
                    }
                }
            },
        };
        /// <summary>
        /// A single-group list matching the QuavilorSettings entry of OtherLogs, built from its own
        /// objects.
        /// </summary>
        public static List<OtherLog> QuavilorSettingsLogs = new List<OtherLog>()
        {
            new OtherLog(){
                RelativePath = "QuavilorSettings",
                SourceFolders = new List<SourceLogFolder>(){
                    new SourceLogFolder(){
                        // Same machine-wide, recursive source as in OtherLogs; both copies need
                        // the same edits.
                        RelativePath = "Quavilor\\QuavilorSettings",
                        SpecialFolder = "CommonApplicationData",
                        CopyTopFilesOnly = false,
                    }
                }
            },
        };

        /// <summary>
        /// Keys are exactly the thirteen channel Names used in the lists above, looked up with the
        /// default case-sensitive string comparison, so a Name differing only in case finds no
        /// GUID. A duplicate key would make the initializer throw, which fails the static setup of
        /// Preset on its first use.
        /// </summary>
        public static Dictionary<string, Guid> PredefinedGuids = new Dictionary<string, Guid>
        {
            { "QuavilorFlowApp_Channel",                         new Guid("68450f4a-a4cf-523e-d2ab-f489128e04cd")} , // QuavilorFlowApp.exe.log
            { "QuavilorFlowConnectionManagerService_Channel",    new Guid("8d5b6a09-3384-5534-58a5-73fd50010f1b")} , // QuavilorFlow.ConnectionManagerService.exe.log
            { "QuavilorFlowCompanionDeviceService_Channel",      new Guid("f87781cc-87b4-5b89-e0f3-d22a4a78653b")} , // QuavilorFlow.CompanionDeviceService.exe.log
            { "QuavilorFlowBackgroundTask_Channel",              new Guid("e5c98afe-9f44-58f6-b675-405a507c4a97")} , // QuavilorFlowBackgroundTask.dll.log
            { "QuavilorFlowBiometricService_Channel",            new Guid("27ebfe2d-217c-50b9-e1ac-de8bade62a12")} , // SFBiometricManager.dll.log
            { "QuavilorSystemAgent_Channel",                     new Guid("4aa8b2c0-41e8-5d3f-5718-bf1a35a97581")} , // CSMC.dll.log
            { "QuavilorSystemService_Channel",                   new Guid("db60bd0c-e9ae-54a1-002b-135d1348eaa2")} , // SystemService.log
            { "MultiControl_Channel",                           new Guid("aa1ecfe4-01f8-553b-ae7f-a1d31beb167c")} , // MultiControl.exe.log
            { "MultiControlSettings_Channel",                   new Guid("b97470ce-5381-5b29-e383-8345ac529146")} , // MultiControlSettings.exe.log
            { "SecondScreen_Channel",                           new Guid("147f1b44-ea25-5608-8ddc-230b53774a8d")} , // SecondScreen.exe.log, LogHelper.log
            { "MCFCore_Channel",                                new Guid("c4aca737-c473-56e3-ccf2-068ae3582278")} , // MCFCore.dll.log MCFCore64.dll.log MCFCore.DDS.log
            { "MCFSDK_Channel",                                 new Guid("058d5735-862c-574d-ea45-e79960d68881")} , // QuavilorContinuityService.exe.log, QuavilorContinuityService.exe.log.log
            { "MCFCore_QuavilorAccountSDK_Channel",              new Guid("1022ce86-d040-5c04-3f59-4b6fa6d008be")} , // MCFCore.SCSA.**.log
        };

        /// <summary>
        /// Returns one of the shared static lists itself, not a copy. Adding, removing or editing
        /// items through the result changes what every later call returns for that application.
        /// </summary>
        internal static List<LogChannelItem> SelectChannel(LoggingApplication application)
        {
            // This starting value is what any application value not named below yields; e.g.
            // (LoggingApplication)99 matches no case and returns all thirteen channels.
            List<LogChannelItem> channels = QuavilorFlow_SecondScreen_MultiControl_Channels;
            switch (application)
            {
                // Seven channels, none from the SecondScreen or MultiControl sets.
                case LoggingApplication.Log_QuavilorFlow:
                    channels = QuavilorFlowApp_Channel;
                    break;
                // Five channels, including SecondScreen_Channel but not the account SDK channel.
                case LoggingApplication.Log_SecondScreen:
                    channels = SecondScreen_Channels;
                    break;
                // Five channels, with the account SDK channel in place of SecondScreen_Channel.
                case LoggingApplication.Log_MultiContrtol:
                    channels = MultiControl_Channel;
                    break;
                // The six-channel union of the two cases above.
                case LoggingApplication.Log_SecondScreen_MultiControl:
                    channels = SecondScreen_MultiControl_Channels;
                    break;
                // Same list as the starting value, so this case and an unmatched value give the
                // same result.
                case LoggingApplication.Log_All_App:
                    channels = QuavilorFlow_SecondScreen_MultiControl_Channels;
                    break;
            }
            // The list is never empty: each branch assigns one of the preset lists, which all have
            // entries unless a caller has cleared one.
            return channels;
        }
    }

}
