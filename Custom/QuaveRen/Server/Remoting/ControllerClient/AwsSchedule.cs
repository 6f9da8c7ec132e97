using System;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.Xml.Serialization;
using System.CodeDom.Compiler;

namespace QuaveRen.Server.Remoting.ControllerClient {
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="RecurrenceRule", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class RecurrenceRule : object, IExtensibleDataObject {
        
        private ExtensionDataObject extensionDataField;
        
        private Day[] ByDayListField;
        
        private int[] ByHourListField;
        
        private int[] ByMinuteListField;
        
        private int[] ByMonthDayListField;
        
        private int[] ByMonthListField;
        
        private int[] ByOccurrenceListField;
        
        private int[] BySecondListField;
        
        private int[] ByWeekListField;
        
        private int[] ByYearDayListField;
        
        private Frequency FrequencyField;
        
        private int IntervalField;
        
        private System.DayOfWeek StartDayOfWeekField;
        
        private Termination TerminationField;

        public ExtensionDataObject ExtensionData
        {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal Day[] ByDayList {
            get {
                return this.ByDayListField;
            }
            set {
                this.ByDayListField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal int[] ByHourList {
            get {
                return this.ByHourListField;
            }
            set {
                this.ByHourListField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal int[] ByMinuteList {
            get {
                return this.ByMinuteListField;
            }
            set {
                this.ByMinuteListField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal int[] ByMonthDayList {
            get {
                return this.ByMonthDayListField;
            }
            set {
                this.ByMonthDayListField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal int[] ByMonthList {
            get {
                return this.ByMonthListField;
            }
            set {
                this.ByMonthListField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal int[] ByOccurrenceList {
            get {
                return this.ByOccurrenceListField;
            }
            set {
                this.ByOccurrenceListField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal int[] BySecondList {
            get {
                return this.BySecondListField;
            }
            set {
                this.BySecondListField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal int[] ByWeekList {
            get {
                return this.ByWeekListField;
            }
            set {
                this.ByWeekListField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal int[] ByYearDayList {
            get {
                return this.ByYearDayListField;
            }
            set {
                this.ByYearDayListField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal Frequency Frequency {
            get {
                return this.FrequencyField;
            }
            set {
                this.FrequencyField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal int Interval {
            get {
                return this.IntervalField;
            }
            set {
                this.IntervalField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal System.DayOfWeek StartDayOfWeek {
            get {
                return this.StartDayOfWeekField;
            }
            set {
                this.StartDayOfWeekField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal Termination Termination {
            get {
                return this.TerminationField;
            }
            set {
                this.TerminationField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="RecurrenceSet", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class RecurrenceSet : object, IExtensibleDataObject {
        
        private ExtensionDataObject extensionDataField;
        
        private System.DateTime[] ExceptionDatesField;
        
        private RecurrenceRule[] ExceptionRulesField;
        
        private System.DateTime[] RecurrenceDatesField;
        
        private RecurrenceRule[] RecurrenceRulesField;
        
        private System.DateTime StartDateField;

        public ExtensionDataObject ExtensionData
        {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal System.DateTime[] ExceptionDates {
            get {
                return this.ExceptionDatesField;
            }
            set {
                this.ExceptionDatesField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal RecurrenceRule[] ExceptionRules {
            get {
                return this.ExceptionRulesField;
            }
            set {
                this.ExceptionRulesField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal System.DateTime[] RecurrenceDates {
            get {
                return this.RecurrenceDatesField;
            }
            set {
                this.RecurrenceDatesField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal RecurrenceRule[] RecurrenceRules {
            get {
                return this.RecurrenceRulesField;
            }
            set {
                this.RecurrenceRulesField = value;
            }
        }

        [DataMember(IsRequired=true)]
        internal System.DateTime StartDate {
            get {
                return this.StartDateField;
            }
            set {
                this.StartDateField = value;
            }
        }
    }

    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough()]
    [DataContractAttribute(Name="Schedule", Namespace="http://www.datadynamics.com/quaveren.server/controller")]
    internal class Schedule : object, IExtensibleDataObject {
        
        private ExtensionDataObject extensionDataField;
        
        private bool EnabledField;
        
        private RecurrenceSet RecurrenceSetField;

        public ExtensionDataObject ExtensionData
        {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }

        [DataMember]
        internal bool Enabled {
            get {
                return this.EnabledField;
            }
            set {
                this.EnabledField = value;
            }
        }

        [DataMember]
        internal RecurrenceSet RecurrenceSet {
            get {
                return this.RecurrenceSetField;
            }
            set {
                this.RecurrenceSetField = value;
            }
        }
    }
}
