/*
 * Session metadata as plain settable properties: track, player, event and session type, car RPM
 * thresholds, drivers and setup entries. Strings default to empty and lists to new empty lists, so
 * an unset field is never null. TelemetryRecorder serializes it as JSON after "META:", and
 * ReplayTelemetrySource reads it back. The property names therefore match the keys in those files.
 */
using System.Collections.Generic;

namespace IrSdk
{
    /// <summary>Oturum meta verisi — YAML'dan parse edilir</summary>
    public sealed class SessionMeta
    {
        /// <summary>
        /// Replay sources set this to false after loading.
        /// </summary>
        public bool Demo { get; set; }
        public string TrackName{get;set;}="";
        public string TrackConfig{get;set;}="";
        public string TrackLength{get;set;}="";
        public int    TrackId{get;set;}
        public string PlayerName{get;set;}="";
        public int    PlayerUserId{get;set;}
        public string EventType{get;set;}="";
        public string SessionType{get;set;}="";

        public double CarIdleRpm{get;set;}
        public double CarRedline{get;set;}
        public double SlFirstRpm{get;set;}
        public double SlShiftRpm{get;set;}
        public double SlLastRpm{get;set;}
        public double SlBlinkRpm{get;set;}

        public List<DriverMeta> Drivers{get;set;}=new();
        /// <summary>
        /// A list of pairs keeps the setup entries in order and allows repeated keys, which a
        /// dictionary would not.
        /// </summary>
        public List<KeyValuePair<string,string>> SetupItems{get;set;}=new();

        /// <summary>
        /// One entry per driver, with defaults like the outer class.
        /// </summary>
        public sealed class DriverMeta
        {
            public int    CarIdx{get;set;}
            public int    UserId{get;set;}
            public string Name{get;set;}="";
            public int    IRating{get;set;}
            public string CarNumber{get;set;}="";
            public string CarName{get;set;}="";
            public string CarClass{get;set;}="";
            public string License{get;set;}="";
        }
    }
}
