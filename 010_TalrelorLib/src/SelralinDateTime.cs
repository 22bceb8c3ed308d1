/*
 * Holds a wall-clock DateTime together with a TimeZoneInfo, and maps between .NET zone Ids and
 * Oracle zone names. Those names are read from embedded XML resources the first time the type is
 * used. Constructors and factories check that the time exists in its zone. Arithmetic, comparison
 * and equality all go through SafeConvertTimeToUtc, so values are compared as UTC instants and
 * arithmetic results are converted back to the original zone. ToString and FromString give an
 * invariant text form ending in the Oracle zone name, which WriteXml and ReadXml use. Display
 * formatting takes a per-culture date pattern from the same resource data and edits it according
 * to a FormatPolicy, whose comma-separated form is also XML serializable.
 */
namespace Talrelor.Lib
{
    using Talrelor.Lib.Xml;
    using Talrelor.Lib.Resources;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;

    /// <summary>
    /// Defines the TimeZoneName.
    /// </summary>
    [XmlRootAttribute(ElementName = "TimeZoneName")]
    public struct TimeZoneName
    {
        /// <summary>
        /// Holds the TimeZoneInfo Id that becomes a key of the .NET-to-Oracle map. Keys are
        /// compared with the default case-sensitive string comparer, so its spelling and case must
        /// match the system Id exactly.
        /// </summary>
        string dotNetValue;
        /// <summary>
        /// Holds the Oracle zone name as written in the resource. SelralinDateTime's static constructor
        /// upper-cases it before storing it, so the case used in the XML does not affect later
        /// lookups.
        /// </summary>
        string oracleValue;

        /// <summary>
        /// Gets or sets the value of the DotNet attribute defined in the xml.
        /// </summary>
        [XmlAttributeAttribute(AttributeName = "dotnet")]
        public string DotNet
        {
            get { return dotNetValue; }
            set { dotNetValue = value; }
        }

        /// <summary>
        /// Gets or sets the value of the Oracle attribute defined in the xml.
        /// </summary>
        [XmlAttributeAttribute(AttributeName = "oracle")]
        public string Oracle
        {
            get { return oracleValue; }
            set { oracleValue = value; }
        }
    }

    /// <summary>
    /// Defines the DateFormatPattern.
    /// </summary>
    [XmlRootAttribute(ElementName = "DateFormatPattern")]
    public struct DateFormatPattern
    {
        /// <summary>
        /// Culture name used as the key that FormatDateOnly looks up with the current culture name.
        /// The match is exact and case-sensitive, so it must be written the way the culture reports
        /// its own name.
        /// </summary>
        string cultureValue;
        /// <summary>
        /// A .NET custom date format string. SelralinDateTime rewrites MMMM to MMM and adds, shortens or
        /// removes the weekday part before passing it to DateTime.ToString.
        /// </summary>
        string patternValue;

        /// <summary>
        /// Gets or sets the value of the Culture attribute defined in the xml.
        /// </summary>
        [XmlAttributeAttribute(AttributeName = "culture")]
        public string Culture
        {
            get { return cultureValue; }
            set { cultureValue = value; }
        }

        /// <summary>
        /// Gets or sets the value of the Pattern attribute defined in the xml.
        /// </summary>
        [XmlAttributeAttribute(AttributeName = "pattern")]
        public string Pattern
        {
            get { return patternValue; }
            set { patternValue = value; }
        }
    }

    //////////////////////////////////////////////////////////////////////////
    // SelralinDateTime
    //////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// This is defined in the Core schema. It is the standard Oracle format:
    /// ie. YYYY/MM/DD HH24:MM:SS FFFFFFFF ORACLE_TIMEZONE. Time zone values must
    /// be registered in the Channel defintion NamedNetworkValueSpec
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "selralinDateTime", Namespace = "urn:www.talrelor.com/Core")]
    public class SelralinDateTime : IXmlSerializable, IComparable, IComparable<SelralinDateTime>, IEquatable<SelralinDateTime>
    {
        /// <summary>
        /// Wall-clock time in the zone held by tzi, not a UTC instant. The constructors keep its
        /// Kind Unspecified, or Utc when the zone is UTC. TimeZoneInfo conversions refuse a
        /// Local-kind value whose source zone is not the machine zone, and a Utc-kind value whose
        /// source is not UTC.
        /// </summary>
        internal DateTime timeStamp;
        /// <summary>
        /// The zone that gives timeStamp its meaning. Every constructor sets it to a non-null zone,
        /// and SafeConvertTimeToUtc, the daylight queries and the formatting methods dereference it
        /// without a null check.
        /// </summary>
        internal TimeZoneInfo tzi;

        // The DateFormatPatterns data type mapping between TimeZoneInfor System names
        // and Oracle supported (v7) standard timezone names.
        // Dictionary dnToOraTZNames and oraoToDnTZNames are the maps from .Net to Orcale
        // and form Orace to .Net.
        private static Dictionary<string, string> dnToOraTZNames;
        /// <summary>
        /// Reverse map keyed by upper-case Oracle name. The default comparer is case-sensitive, so
        /// callers must pass names in upper case: a lower-case name fails the ContainsKey checks in
        /// the constructors, in ToDatabaseTimeZone and in FromString.
        /// </summary>
        private static Dictionary<string, string> oraToDnTZNames;

        // This data type mapping between .NET culture names and date/time string format.
        private static Dictionary<string, string> dateFormatPatterns;

        /// <summary>
        /// Runs once, before the first use of the type, and fills all three maps from resource XML.
        /// Any exception thrown here surfaces as a TypeInitializationException on every later use
        /// of SelralinDateTime, which leaves the type unusable for the life of the process.
        /// </summary>
        static SelralinDateTime()
        {
            {
                // read the dictionary data from the xml.
                string xml = Resources.Resources.I_DateFormats;
                // The resource text is deserialized into the nested DateFormatPatterns list; each
                // entry becomes one culture-to-pattern pair.
                DateFormatPatterns list = XmlAccessor.DeserializeXml<DateFormatPatterns>(xml);
                // construct the patterns dictionary.
                dateFormatPatterns = new Dictionary<string, string>();

                foreach (DateFormatPattern dateTimeFormat in list)
                {
                    // Add, unlike the indexer, throws ArgumentException on a repeated key instead
                    // of overwriting it. Culture names in the pattern resource must therefore be
                    // unique, or the static constructor fails.
                    dateFormatPatterns.Add(dateTimeFormat.Culture, dateTimeFormat.Pattern);
                }
            }
            {
                // read the dictionary data from the xml.
                string xml = Resources.Resources.I_TimeZoneNames;
                // Both zone maps are built from this one list, so every pair in the resource takes
                // part in both lookup directions.
                TimeZoneNames list = XmlAccessor.DeserializeXml<TimeZoneNames>(xml);

                // construct the DotNet->Oracle dictionary.
                dnToOraTZNames = new Dictionary<string, string>();
                // Several .NET zones may share one Oracle name, and the reverse can also happen,
                // so in each direction the first pair in resource order wins. For example, if two
                // .NET Ids both map to EST, both become keys here, but the reverse map sends EST
                // only to the first of them.
                foreach (TimeZoneName tzn in list)
                {
                    // ignore duplicates - choose the first that gets defined.
                    if (!dnToOraTZNames.ContainsKey(tzn.DotNet))
                        // convert all oracle values to uppper case.
                        dnToOraTZNames.Add(tzn.DotNet, tzn.Oracle.ToUpperInvariant());
                }

                // construct the Oracle->DotNet dictionary.
                oraToDnTZNames = new Dictionary<string, string>();
                // Keys are upper-cased with the invariant culture, so the result does not depend
                // on the thread culture in effect when the type is first used, as culture-specific
                // casing rules could map some letters differently.
                foreach (TimeZoneName tzn in list)
                {
                    // ignore duplicates - choose the first that gets defined.
                    if (!oraToDnTZNames.ContainsKey(tzn.Oracle.ToUpperInvariant()))
                        // convert all oracle values to uppper case.
                        oraToDnTZNames.Add(tzn.Oracle.ToUpperInvariant(), tzn.DotNet);
                }
            }
        }

        /// <summary>
        /// Constructs a default SelralinDateTime for serialization purposes
        /// </summary>
        public SelralinDateTime()
        {
            // MIN_VALUE in local time. can be used for serialization purposes.
            timeStamp = new DateTime();
            // The zero-tick DateTime has Kind Unspecified, so pairing it with the local zone keeps
            // the Kind rule. XmlSerializer creates instances through this parameterless
            // constructor, and ReadXml then overwrites both fields.
            tzi = TimeZoneInfo.Local;
        }

        /// <summary>
        /// A SelralinDateTime instance from a .NET DateTime instance.
        /// Resulting SelralinDateTime.TimeZone will be set to
        ///TimeZoneInfo.Local or TimeZoneInfo.Utc depending on the Kind of timestamp (ValidTimesOnly).
        /// This is the only method that allows the specification of an Unspecified Kind DateTime.
        /// This is to allow migration from v4 code anywhere this form would produce a risk of producing v4 event data.
        /// Since v4.0 populated these with the db UTC offset at the time, but in v1.0.0 this will no longer be true.
        /// SelralinDateTimes are serialized with a rationalized tz offset.
        /// </summary>
        /// <param name="ts">A valid .NET DateTime</param>
        public SelralinDateTime(DateTime ts)
        {
            // patch the Kind if necessary - because the Kind is ignored
            if (ts.Kind == DateTimeKind.Local)
                timeStamp = DateTime.SpecifyKind(ts, DateTimeKind.Unspecified);
            else
                timeStamp = ts;

            // Only a Utc-kind input is pinned to the UTC zone. Local and Unspecified inputs are
            // both read as wall time in the machine's zone.
            tzi = ts.Kind == DateTimeKind.Utc ? TimeZoneInfo.Utc : TimeZoneInfo.Local;

            // Rejects wall times skipped by a daylight change: for a zone that jumps from 02:00 to
            // 03:00, an input of 02:30 throws. Ambiguous times in a repeated hour pass this check
            // and are accepted.
            if (tzi.IsInvalidTime(timeStamp))
            {
                // The message formats ts with the current culture, so its text varies with the
                // thread culture.
                throw new ArgumentException("timestamp value " + ts.ToString() + " is invalid");
            }
        }

        /// <summary>
        /// A SelralinDateTime initialized from a DateTime and TimeZomneInfo
        /// </summary>
        /// <param name="ts">A valid .NET DateTime</param>
        /// <param name="tzi">A .NET TimeZoneInfo</param>
        private SelralinDateTime(DateTime ts, TimeZoneInfo tzi)
        {
            // Checked before the Kind patch and before IsInvalidTime, so a null zone fails with
            // this message instead of a NullReferenceException.
            if (tzi == null)
            {
                throw new ArgumentException("tzi parameter must be non-null");
            }

            // patch the Kind if necessary - because the Kind is ignored
            if (ts.Kind == DateTimeKind.Local)
                timeStamp = DateTime.SpecifyKind(ts, DateTimeKind.Unspecified);
            else
                timeStamp = ts;

            if (tzi.IsInvalidTime(timeStamp))
            {
                throw new ArgumentException("timestamp value " + ts.ToString() + " is invalid");
            }
            // The zone is stored only after validation succeeds. Now, UtcNow, the file-time
            // factories, the conversions and every arithmetic method build their results through
            // this constructor, so each returned value passes the same gap check.
            this.tzi = tzi;
        }

        /// <summary>
        /// A SelralinDateTime instance from a .NET DateTime instance and an Oracle time zone string.
        /// Must be a valid Oracle DB TZ, must be UTC if timeStamp is UTC
        /// Does not check for validity of time zone instance.
        /// Resulting SelralinDateTime.TimeZone will be set appropriately.
        /// </summary>
        /// <param name="ts">A valid .NET DateTime</param>
        /// <param name="databaseTimeZone">An Oracle UTC Time Zone or "UTC"</param>
        public SelralinDateTime(DateTime ts, string databaseTimeZone)
        {
            // Checks run in this order: empty name, then map lookup, then system zone lookup. An
            // unknown name therefore throws CorInvalidTimeZoneException before any installed zone
            // is searched.
            if (string.IsNullOrEmpty(databaseTimeZone))
            {
                throw new ArgumentException("databaseTimeZone parameter must be non-null");
            }
            if (!oraToDnTZNames.ContainsKey(databaseTimeZone))
            {
                throw new CorInvalidTimeZoneException("DatabaseTimeZone " + databaseTimeZone + " not defined in I_TimeZoneNames resource.");
            }

            // FindSystemTimeZoneById throws TimeZoneNotFoundException when the mapped .NET Id is
            // not installed on this machine, even though the Oracle name is in the resource.
            tzi = TimeZoneInfo.FindSystemTimeZoneById(oraToDnTZNames[databaseTimeZone]);

            // The Local kind is dropped so that the value is read as wall time in the named zone
            // rather than in the machine's zone.
            if (ts.Kind == DateTimeKind.Local)
                timeStamp = DateTime.SpecifyKind(ts, DateTimeKind.Unspecified);
            else
                timeStamp = ts;

            // Because && binds tighter than ||, this throws when a Utc-kind value is paired with a
            // non-UTC zone, or a non-Utc value with the UTC zone. Keeping the two in step is what
            // lets the later TimeZoneInfo conversions accept the pair.
            if (timeStamp.Kind == DateTimeKind.Utc && tzi.Id != "UTC" || timeStamp.Kind != DateTimeKind.Utc && tzi.Id == "UTC")
            {
                throw new ArgumentException("ts and databaseTimeZone must either BOTH be UTC, or NEITHER be UTC");
            }
            if (tzi.IsInvalidTime(timeStamp))
            {
                throw new ArgumentException("ts value " + ts.ToString() + " is invalid");
            }
        }

        /// <summary>
        /// A SelralinDateTime instance with a given local date.
        /// Resulting SelralinDateTime.TimeZone will be set to TimeZoneInfo.Local (ValidTimesOnly).
        /// </summary>
        /// <param name="year">The year (1-9999)</param>
        /// <param name="month">The month (1-12)</param>
        /// <param name="day">The day (1-maximum for specified month of specifed year)</param>
        public SelralinDateTime(int year, int month, int day)
        {
            // Midnight at the start of the given day in the machine zone. In a zone whose daylight
            // change skips midnight itself, this throws because 00:00 does not exist on that day.
            timeStamp = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Unspecified);
            tzi = TimeZoneInfo.Local;
            if (tzi.IsInvalidTime(timeStamp))
            {
                throw new ArgumentException("timestamp value " + timeStamp.ToString() + " is invalid");
            }
        }

        /// <summary>
        /// A SelralinDateTime instance with a given date and Oracle time zone string.
        /// Must be a valid Oracle DB TZ, must be UTC if timeStamp is UTC
        /// Does not check for validity of time zone instance.
        /// Resulting SelralinDateTime.TimeZone will be set appropriately.
        /// </summary>
        /// <param name="databaseTimeZone">An Oracle UTC Time Zone or "UTC"</param>
        /// <param name="year">The year (1-9999)</param>
        /// <param name="month">The month (1-12)</param>
        /// <param name="day">The day (1-maximum for specified month of specifed year)</param>
        public SelralinDateTime(int year, int month, int day, string databaseTimeZone)
        {
            if (string.IsNullOrEmpty(databaseTimeZone))
            {
                // Null and empty names are both rejected here, before the map lookup.
                throw new ArgumentException("tzi parameter must be non-null");
            }
            if (!oraToDnTZNames.ContainsKey(databaseTimeZone))
            {
                throw new CorInvalidTimeZoneException("DatabaseTimeZone " + databaseTimeZone + " not defined in I_TimeZoneNames resource.");
            }

            // The same lookup, and the same possible TimeZoneNotFoundException, as in the
            // DateTime-based constructor.
            this.tzi = TimeZoneInfo.FindSystemTimeZoneById(oraToDnTZNames[databaseTimeZone]);

            // The Kind follows the resolved zone, Utc only when its Id is UTC, so the UTC pairing
            // rule holds without the separate check the DateTime-based constructor needs.
            timeStamp = new DateTime(year, month, day, 0, 0, 0, tzi.Id == "UTC" ? DateTimeKind.Utc : DateTimeKind.Unspecified);

            if (tzi.IsInvalidTime(timeStamp))
            {
                throw new ArgumentException("timestamp value " + timeStamp.ToString() + " is invalid");
            }
        }

        ///  <summary>
        /// Constructs a SelralinDateTime instance with a given local date and time.
        /// Resulting SelralinDateTime.TimeZone will be set to TimeZoneInfo.Local (ValidTimesOnly).
        ///   </summary>
        /// <param name="year">The year (1-9999)</param>
        /// <param name="month">The month (1-12)</param>
        /// <param name="day">The day (1-maximum for specified month of specifed year)</param>
        /// <param name="hour">The hour (0-23)</param>
        /// <param name="minute">The minutes (0-59)</param>
        /// <param name="second">The seconds (0-59)</param>
        public SelralinDateTime(int year, int month, int day, int hour, int minute, int second)
        {
            // Seconds are whole here; the fraction is always zero.
            timeStamp = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified);
            tzi = TimeZoneInfo.Local;
            if (tzi.IsInvalidTime(timeStamp))
            {
                throw new ArgumentException("timestamp value " + timeStamp.ToString() + " is invalid");
            }
        }

        /// <summary>
        /// A SelralinDateTime instance with a given date and Oracle time zone string.
        /// Must be a valid Oracle DB TZ, must be UTC if timeStamp is UTC
        /// Does not check for validity of time zone instance.
        /// Resulting SelralinDateTime.TimeZone will be set appropriately.
        /// </summary>
        /// <param name="databaseTimeZone">An Oracle UTC Time Zone or "UTC"</param>
        /// <param name="year">The year (1-9999)</param>
        /// <param name="month">The month (1-12)</param>
        /// <param name="day">The day (1-maximum for specified month of specifed year)</param>
        /// <param name="hour">The hour (0-23)</param>
        /// <param name="minute">The minutes (0-59)</param>
        /// <param name="second">The seconds (0-59)</param>
        public SelralinDateTime(int year, int month, int day, int hour, int minute, int second, string databaseTimeZone)
        {
            if (string.IsNullOrEmpty(databaseTimeZone))
            {
                throw new ArgumentException("databaseTimeZone parameter must be non-null");
            }
            if (!oraToDnTZNames.ContainsKey(databaseTimeZone))
            {
                throw new CorInvalidTimeZoneException("DatabaseTimeZone " + databaseTimeZone + " not defined in I_TimeZoneNames resource.");
            }

            this.tzi = TimeZoneInfo.FindSystemTimeZoneById(oraToDnTZNames[databaseTimeZone]);

            // Same Kind choice as the date-only overload: Utc exactly when the resolved zone Id is
            // UTC.
            timeStamp = new DateTime(year, month, day, hour, minute, second, tzi.Id == "UTC" ? DateTimeKind.Utc : DateTimeKind.Unspecified);

            if (tzi.IsInvalidTime(timeStamp))
            {
                throw new ArgumentException("timestamp value " + timeStamp.ToString() + " is invalid");
            }
        }

        /// <summary>
        /// Constructs a SelralinDateTime instance with a given local date and time.
        /// Resulting SelralinDateTime.TimeZone will be set to TimeZoneInfo.Local.
        /// </summary>
        /// <param name="year">The year (1-9999)</param>
        /// <param name="month">The month (1-12)</param>
        /// <param name="day">The day (1-maximum for specified month of specifed year)</param>
        /// <param name="hour">The hour (0-23)</param>
        /// <param name="minute">The minutes (0-59)</param>
        /// <param name="second">The seconds (0-59)</param>
        /// <param name="millisecond">The millisec (0-999)</param>
        public SelralinDateTime(int year, int month, int day, int hour, int minute, int second, int millisecond)
        {
            // Millisecond precision only; finer ticks can come only from a DateTime argument, a
            // parsed string or arithmetic.
            timeStamp = new DateTime(year, month, day, hour, minute, second, millisecond, DateTimeKind.Unspecified);
            tzi = TimeZoneInfo.Local;
            if (tzi.IsInvalidTime(timeStamp))
            {
                throw new ArgumentException("timestamp value " + timeStamp.ToString() + " is invalid");
            }
        }

        /// <summary>
        /// A SelralinDateTime instance with a given date and Oracle time zone string.
        /// Must be a valid Oracle DB TZ, must be UTC if timeStamp is UTC
        /// Does not check for validity of time zone instance.
        /// Resulting SelralinDateTime.TimeZone will be set appropriately.
        /// </summary>
        /// <param name="databaseTimeZone">An Oracle UTC Time Zone or "UTC"</param>
        /// <param name="year">The year (1-9999)</param>
        /// <param name="month">The month (1-12)</param>
        /// <param name="day">The day (1-maximum for specified month of specifed year)</param>
        /// <param name="hour">The hour (0-23)</param>
        /// <param name="minute">The minutes (0-59)</param>
        /// <param name="second">The seconds (0-59)</param>
        /// <param name="millisecond">The millisec (0-999)</param>
        public SelralinDateTime(int year, int month, int day, int hour, int minute, int second, int millisecond, string databaseTimeZone)
        {
            if (string.IsNullOrEmpty(databaseTimeZone))
            {
                throw new ArgumentException("databaseTimeZone parameter must be non-null");
            }
            if (!oraToDnTZNames.ContainsKey(databaseTimeZone))
            {
                throw new CorInvalidTimeZoneException("DatabaseTimeZone " + databaseTimeZone + " not defined in I_TimeZoneNames resource.");
            }

            this.tzi = TimeZoneInfo.FindSystemTimeZoneById(oraToDnTZNames[databaseTimeZone]);

            // Same Kind choice as the other zone-named overloads, so the result pairs correctly
            // with its zone.
            timeStamp = new DateTime(year, month, day, hour, minute, second, millisecond, tzi.Id == "UTC" ? DateTimeKind.Utc : DateTimeKind.Unspecified);

            if (tzi.IsInvalidTime(timeStamp))
            {
                throw new ArgumentException("timestamp value " + timeStamp.ToString() + " is invalid");
            }
        }

        /// <summary>
        ///  Gets a SelralinDateTime instance current date and time on this computer, expressed as the local
        /// time. (ValidTimesOnly)
        /// </summary>
        public static SelralinDateTime Now
        {
            get
            {
                // DateTime.Now carries Local kind; the private constructor strips it to
                // Unspecified, so the value later converts correctly against the local zone.
                return new SelralinDateTime(DateTime.Now, TimeZoneInfo.Local);
            }
        }

        /// <summary>
        /// Gets a SelralinDateTime instance that is set to the current date and time on this computer,
        /// expressed as the Coordinated Universal Time (UTC).
        ///   </summary>
        public static SelralinDateTime UtcNow
        {
            get
            {
                // UtcNow already has Utc kind, which matches the UTC zone and passes the pairing
                // rule.
                return new SelralinDateTime(DateTime.UtcNow, TimeZoneInfo.Utc);
            }
        }

        /// <summary>
        /// Is Local Time Zone supported in the database?
        /// </summary>
        public static bool IsTimeZoneValid()
        {
            // True when the machine's zone Id has an Oracle name. Values built on
            // TimeZoneInfo.Local depend on this to produce DatabaseTimeZone, ToString or XML
            // without a CorInvalidTimeZoneException.
            return dnToOraTZNames.ContainsKey(TimeZoneInfo.Local.Id);
        }

        /// <summary>
        /// Same test applied to this value's own zone. A false result means DatabaseTimeZone,
        /// ToString and WriteXml will throw for this value.
        /// </summary>
        public bool IsThisTimeZoneValid()
        {
            return dnToOraTZNames.ContainsKey(tzi.Id);
        }

        /// <summary>
        /// A SelralinDateTime instance that is set to the maximum value in UTC.
        /// </summary>
        public static SelralinDateTime MaxValue
        {
            // Interesting way to guarantee safe resulting SelralinDateTime. This ensures tzi is not null.
            get
            {
                // DateTime.MaxValue has Unspecified kind, so it is re-tagged as Utc to fit the UTC
                // zone. Each access builds a new object, which lets FromString change the fields
                // of the result it gets. Adding any positive span to this value overflows inside
                // DateTime and throws ArgumentOutOfRangeException.
                return new SelralinDateTime(DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc), TimeZoneInfo.Utc);
            }
        }

        /// <summary>
        /// A SelralinDateTime instance that is set to the minimum value in UTC.
        /// </summary>
        public static SelralinDateTime MinValue
        {
            // Interesting way to guarantee safe resulting SelralinDateTime. This ensures tzi is not null.
            get
            {
                // Same construction at the lower bound; subtracting any positive span from it
                // overflows in the same way.
                return new SelralinDateTime(DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc), TimeZoneInfo.Utc);
            }
        }

        /// <summary>
        /// The time zone as a string, in local format.
        /// </summary>
        public string TimeZone
        {
            get
            {
                // Returns the .NET zone Id, not the Oracle name; DatabaseTimeZone gives the Oracle
                // name.
                return tzi.Id;
            }
        }

        /// <summary>
        /// The time zone as a string, in oracle FND standard timezone format
        /// Registered time zones are reported with appropriate dst suffix.
        /// </summary>
        public string DatabaseTimeZone
        {
            get
            {
                // first convert .Net time zone to Oracle time zone
                if (!dnToOraTZNames.ContainsKey(tzi.Id))
                {
                    // A zone missing from the resource has no text form, so ToString and WriteXml
                    // pass this exception on to their callers.
                    throw new CorInvalidTimeZoneException("SelralinDateTime internal TimeZone " + tzi.Id + " not defined in I_TimeZoneNames resource.");
                }

                string oracleTZ = dnToOraTZNames[tzi.Id];
                // second, map the Oracle TZ to its valid DST equivalent
                // for this instance in time.
                if (this.IsDaylightSavingTime())
                {
                    // The four listed names are swapped for their combined names only while this
                    // instant is in daylight time. A value mapped to CST whose instant falls in
                    // summer is reported as CST6CDT, while the same zone in winter stays CST.
                    // Names not listed pass through unchanged in every season.
                    switch (oracleTZ)
                    {
                        case "EST":
                            oracleTZ = "EST5EDT";
                            break;
                        case "CST":
                            oracleTZ = "CST6CDT";
                            break;
                        case "MST":
                            oracleTZ = "MST7MDT";
                            break;
                        case "PDT":
                            oracleTZ = "PST8PDT";
                            break;
                        default:
                            break;
                    }
                }

                return oracleTZ;
            }
        }

        /// <summary>
        /// Gets the number of ticks that represent the date and time of this instance.
        /// </summary>
        public Int64 Ticks
        {
            get
            {
                // Ticks of the wall time, not of the UTC instant, so two values that compare equal
                // but sit in different zones can report different Ticks.
                return timeStamp.Ticks;
            }
        }

        /// <summary>
        /// Gets the year component of the date represented by this instance.
        /// </summary>
        public int Year
        {
            get
            {
                // Like the other component getters, this reads the wall time in this value's own
                // zone, with no conversion to UTC or to the machine zone.
                return timeStamp.Year;
            }
        }

        /// <summary>
        /// Gets the month component of the date represented by this instance.
        /// </summary>
        public int Month
        {
            get
            {
                return timeStamp.Month;
            }
        }

        /// <summary>
        /// Gets the day of the month represented by this instance.
        /// </summary>
        public int Day
        {
            get
            {
                return timeStamp.Day;
            }
        }

        /// <summary>
        /// Gets the day of the week represented by this instance.
        /// </summary>
        public DayOfWeek DayOfWeek
        {
            get
            {
                // The weekday of the wall date in this zone, which can differ from the weekday of
                // the same instant in UTC near midnight.
                return timeStamp.DayOfWeek;
            }
        }

        /// <summary>
        /// Gets the day of the year represented by this instance.
        /// </summary>
        public int DayOfYear
        {
            get
            {
                return timeStamp.DayOfYear;
            }
        }

        /// <summary>
        /// Gets the hour component of the date represented by this instance.
        /// </summary>
        public int Hour
        {
            get
            {
                return timeStamp.Hour;
            }
        }

        /// <summary>
        /// Gets the minute component of the date represented by this instance.
        /// </summary>
        public int Minute
        {
            get
            {
                return timeStamp.Minute;
            }
        }

        /// <summary>
        /// Gets the seconds component of the date represented by this instance.
        /// </summary>
        public int Second
        {
            get
            {
                return timeStamp.Second;
            }
        }

        /// <summary>
        /// Gets the milliseconds component of the date represented by this instance.
        /// </summary>
        public int Millisecond
        {
            get
            {
                return timeStamp.Millisecond;
            }
        }

        /// <summary>
        /// Is this time in daylight saving time or not
        /// </summary>
        public bool IsDaylightSavingTime()
        {
            // Evaluated against this value's own zone; for a value held in UTC it always returns
            // false, since UTC has no daylight rules.
            return tzi.IsDaylightSavingTime(timeStamp);
        }

        /// <summary>
        /// Is this time in an ambiguous period
        /// </summary>
        public bool IsAmbiguousTime()
        {
            // True inside the repeated hour after daylight time ends, where one wall time stands
            // for two UTC instants. The constructors accept such times, and TimeZoneInfo's
            // conversion to UTC treats them as standard time.
            return tzi.IsAmbiguousTime(timeStamp);
        }

        /// <summary>
        /// Defines an implicit conversion of a System.DateTime object to a SelralinDateTime object.
        /// This is useful if you just want to get the timestamp part of a SelralinDateTime.
        /// </summary>
        /// <param name="d">A System.DateTime object</param>
        public static implicit operator DateTime(SelralinDateTime d)
        {
            // Returns the raw wall time and drops the zone, so a value in another zone gives that
            // zone's clock reading, with Kind Unspecified or Utc. A null argument causes a
            // NullReferenceException.
            return d.timeStamp;
        }

        /// <summary>
        /// Creates a SelralinDateTime instance from the specified Windows file time.
        /// The resulting values is assigned the local time zone.
        /// </summary>
        /// <param name="fileTime">An integer representing a Windows file time</param>
        /// <returns>A SelralinDateTime instance</returns>
        public static SelralinDateTime FromFileTime(Int64 fileTime)
        {
            // FromFileTime returns the machine's local time with Local kind; the kind is cleared
            // so the value pairs with the local zone like any other wall time.
            DateTime dt = DateTime.FromFileTime(fileTime);
            return new SelralinDateTime(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), TimeZoneInfo.Local);
        }

        /// <summary>
        /// Creates a SelralinDateTime instance from a Windows file time expressed in UTC
        /// </summary>
        /// <param name="fileTime">An integer representing a Windows file time</param>
        /// <returns>A SelralinDateTime instance</returns>
        public static SelralinDateTime FromFileTimeUtc(Int64 fileTime)
        {
            // FromFileTimeUtc returns a Utc-kind value, which matches the UTC zone.
            return new SelralinDateTime(DateTime.FromFileTimeUtc(fileTime), TimeZoneInfo.Utc);
        }

        /// <summary>
        /// Converts the SelralinDateTime instance to UTC representation
        /// </summary>
        /// <returns>The UTC value of the SelralinDateTime instance</returns>
        public SelralinDateTime ToUniversalTime()
        {
            // Goes through SafeConvertTimeToUtc, so a stored time that lies in a daylight gap is
            // shifted forward rather than rejected.
            return new SelralinDateTime(SafeConvertTimeToUtc(), TimeZoneInfo.Utc);
        }

        /// <summary>
        /// Shared by every arithmetic, comparison and equality member. It converts the wall time to
        /// a UTC instant, and if the time lies in a daylight gap it first moves it forward by the
        /// first adjustment rule's DaylightDelta. With a one-hour delta and a gap from 02:00 to
        /// 03:00, a stored 02:30 is read as 03:30 and converted from there.
        /// </summary>
        private DateTime SafeConvertTimeToUtc()
        {
            // A stored time can lie in a gap even though the constructors reject such times,
            // because TryParse and FromString write the timeStamp field directly.
            if (tzi.IsInvalidTime(timeStamp))
            {
                // convert enough to make this ok in order to allow a successful conversion to UTC
                // this assumes local daylight time is in effect.
                // ultimately, this is somewhat arbitrary, given a nonexistent time at some unknown resolution.
                if (tzi.SupportsDaylightSavingTime)
                {
                    // Only the first rule's delta is used, whichever year the timestamp falls in.
                    // If shifting by that delta still lands in a gap, the exception below is
                    // thrown.
                    TimeZoneInfo.AdjustmentRule[] rules = tzi.GetAdjustmentRules();
                    if (rules.Length > 0)
                    {
                        DateTime tsPlus = timeStamp + rules[0].DaylightDelta;
                        if (!tzi.IsInvalidTime(tsPlus))
                            return TimeZoneInfo.ConvertTimeToUtc(tsPlus, tzi);
                    }
                }
                // Reached when the zone has no daylight rules or no adjustment rules, or when the
                // shifted time is still invalid.
                throw new ArgumentException("timestamp value " + timeStamp.ToString() + " is invalid");
            }
            else
                return TimeZoneInfo.ConvertTimeToUtc(timeStamp, tzi);
        }

        /// <summary>
        /// Converts the SelralinDateTime instance to local time representation
        /// </summary>
        /// <returns>The local value of the SelralinDateTime instance</returns>
        public SelralinDateTime ToLocalTime()
        {
            // because we assign the local timezone, the system timezone can
            // coincidentally be invalid. (where ts was entirely sensible in the old tsz)
            // If you call this when in the invalid gap, we will infer a gap length of 1hr.
            DateTime localTime = TimeZoneInfo.ConvertTime(timeStamp, this.tzi, TimeZoneInfo.Local);
            // ConvertTime returns a Local-kind value when the destination is the local zone;
            // clearing the kind keeps the stored Kind rule. This method calls ConvertTime
            // directly, not SafeConvertTimeToUtc, so a stored time in a gap is not shifted first.
            localTime = DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified);

            return new SelralinDateTime(localTime, TimeZoneInfo.Local);
        }

        /// <summary>
        /// convert the current Watdatetime to the local time of the specified named timezone;
        /// </summary>
        public SelralinDateTime ToDatabaseTimeZone(string databaseTimeZone)
        {
            // Unlike the constructors, this has no explicit null or empty check. ContainsKey
            // throws ArgumentNullException for null, and an empty name fails the lookup and throws
            // CorInvalidTimeZoneException.
            if (!oraToDnTZNames.ContainsKey(databaseTimeZone))
            {
                throw new CorInvalidTimeZoneException("DatabaseTimeZone " + databaseTimeZone + " not defined in I_TimeZoneNames resource.");
            }

            // This local tzi is the target zone and hides the field of the same name; the source
            // zone is reached as this.tzi in the conversion below.
            TimeZoneInfo tzi = TimeZoneInfo.FindSystemTimeZoneById(oraToDnTZNames[databaseTimeZone]);

            // non-existent times will throw an ArgumentException. Can only happen if tzi defines a gap, however

            DateTime ts = TimeZoneInfo.ConvertTime(timeStamp, this.tzi, tzi);
            // Clears the Local kind that ConvertTime gives when the target is the machine zone, so
            // the result keeps the Kind rule when it reaches the private constructor.
            ts = DateTime.SpecifyKind(ts, DateTimeKind.Unspecified);

            return new SelralinDateTime(ts, tzi);
        }

        /// <summary>
        /// Convert the date part to a display string.
        /// A policy element determines if the DOW is displayed
        /// Localised to current culture, unless specified by the application - if policy allows this
        /// </summary>
        public string FormatDateOnly(SelralinDateTime.FormatPolicy fp)
        {
            // A null culture makes the two-argument overload format with the culture already in
            // effect, without switching it.
            return FormatDateOnly(fp, null);
        }

        /// <summary>
        /// Convert the date part to a display string.
        /// A policy element determines if the DOW is displayed
        /// Localised to current culture, unless specified by the application - if policy allows this
        /// </summary>
        public string FormatDateOnly(SelralinDateTime.FormatPolicy fp, string culture)
        {
            // The culture in effect on entry is captured so the finally block can switch back to
            // it.
            string originalCultureName = Translator.CurrentCultureName;
            // Set only after SetCulture returns, so a culture that is rejected does not trigger a
            // restore.
            bool hasChanged = false;

            string df = "";
            string dfPattern = "";

            try
            {
                // set the culture if possible
                // on fail, we will proceed and use whatever culture we already have
                if (!string.IsNullOrEmpty(culture))
                {
                    // A culture that Translator rejects with NotSupportedException falls back to
                    // the entry culture. Any other exception type propagates after the finally
                    // block has run.
                    try
                    {
                         Translator.SetCulture(culture);
                         hasChanged = true;
                         // The name read back after the switch, not the caller's argument, becomes
                         // the key for the pattern lookup.
                         culture = Translator.CurrentCultureName;
                    }
                    catch(System.NotSupportedException)
                    {
                        culture = originalCultureName;
                    }
                }
                else
                {
                    culture = originalCultureName;
                }
                
                // Cultures missing from the resource use the en-US pattern. If en-US itself is
                // absent, the indexer throws KeyNotFoundException.
                if (dateFormatPatterns.ContainsKey(culture))
                    dfPattern = dateFormatPatterns[culture];
                else
                    dfPattern = dateFormatPatterns["en-US"];
                
                // force the 3 letter format for MMM - by default .NET defines only
                // 28 out of 159 cultures with the 3 letter months
                // the culture definitions should probably all be overridden in .NET
                // For now we just enforce this at the SelralinDateTime level.
                dfPattern = dfPattern.Replace("MMMM", "MMM");
                
                // ddd also matches at the start of dddd, so when the long day name is present both
                // indexes are equal. Patterns with only d or dd leave dowIndex at -1.
                int dowIndex = dfPattern.IndexOf("ddd");
                int lowIndex = dfPattern.IndexOf("dddd");
                
                // With the weekday policy on, a pattern without a weekday gets a short one in
                // front, so dd/MM/yyyy becomes ddd, dd/MM/yyyy. A long dddd is shortened to ddd,
                // and an existing ddd is kept as it is.
                if (fp.DayOfWeek)
                {
                    if (dowIndex == -1)
                    {
                        dfPattern = "ddd, " + dfPattern;
                    }
                    else
                    {
                        if (dowIndex >= 0 && lowIndex == -1)
                        {
                            // just allow it
                        }
                        else if (lowIndex >= 0)
                        {
                            // force short day of week in all cultures
                            dfPattern = dfPattern.Replace("dddd", "ddd");
                        }
                    }
                }
                else
                {
                    // no dow policy
                    if (dowIndex == -1)
                    {
                        // already no dow - do nothing
                    }
                    else
                    {
                        // The weekday and everything up to and including the next space are cut.
                        // Tracing dddd, MMMM d, yyyy: after the month rewrite it reads dddd, MMM
                        // d, yyyy, the weekday starts at index 0 and the first space is at 5, so
                        // the result is MMM d, yyyy. If no space follows the weekday, everything
                        // from the weekday onward is dropped.
                        int spaceAfterDow = dfPattern.IndexOf(' ', dowIndex);
                        if (spaceAfterDow > dowIndex)
                            dfPattern = dfPattern.Substring(0, dowIndex) + dfPattern.Substring(spaceAfterDow + 1);
                        else
                            dfPattern = dfPattern.Substring(0, dowIndex);
                    }
                }
                // DateTime.ToString without a provider uses the thread's current culture, which
                // supplies the month and day names and the date separator.
                df = timeStamp.ToString(dfPattern);
            }
            finally
            {
                // The restore runs even when formatting throws, so the caller never sees the
                // switched culture.
                if (hasChanged)
                {
                    // reset the culture back to whatever it was at the start
                    Translator.SetCulture(originalCultureName);
                }
            }
            return df;
        }

        /// <summary>
        /// Convert the time part to a display string.
        /// A policy element determines if the 24 hour format is displayed with seconds
        /// Localised to current culture, unless specified by the application - if policy allows this
        /// </summary>
        public string FormatTimeOnly(SelralinDateTime.FormatPolicy fp)
        {
            // A null culture keeps the culture already in effect, as in FormatDateOnly.
            return FormatTimeOnly(fp, null);
        }

        /// <summary>
        /// Convert the time part to a display string.
        /// A policy element determines if the 24 hour format is displayed with seconds
        /// Localised to current culture, unless specified by the application - if policy allows this
        /// </summary>
        public string FormatTimeOnly(SelralinDateTime.FormatPolicy fp, string culture)
        {
            string originalCultureName = Translator.CurrentCultureName;
            bool hasChanged = false;

            string tf = "";
            string tfPattern = "";

            try
            {
                // set the culture if possible
                // on fail, we will proceed and use whatever culture we already have
                if (!string.IsNullOrEmpty(culture))
                {
                    try
                    {
                         // Same switch-and-fallback steps as FormatDateOnly. Here the switch only
                         // affects how ToString renders the fixed pattern below.
                         Translator.SetCulture(culture);
                         hasChanged = true;
                         culture = Translator.CurrentCultureName;
                    }
                    catch(System.NotSupportedException)
                    {
                        culture = originalCultureName;
                    }
                }
                else
                {
                    culture = originalCultureName;
                }

                // The pattern is fixed rather than looked up per culture. In a custom format the
                // colon is the culture's time separator and tt is its AM/PM designator, so only
                // those two parts depend on the culture.
                if (fp.Hour24)
                {
                    // hh:mm:ss is the same for all cultures
                    tfPattern = "HH:mm:ss";
                }
                else
                {
                    // The designator follows the seconds with no space, and the hour has no
                    // leading zero: 15:05:09 renders as 3:05:09PM under en-US.
                    tfPattern = "h:mm:sstt";
                }

                tf = timeStamp.ToString(tfPattern);
            }
            finally
            {
                // The restore runs even when formatting throws, as in FormatDateOnly.
                if (hasChanged)
                {
                    // reset the culture back to whatever it was at the start
                    Translator.SetCulture(originalCultureName);
                }
            }
            return tf;
        }

        /// <summary>
        /// Convert the TZ part to a display string.
        /// A policy element determines if the long formal human readable name (PST or EST) is displayed
        /// or a gmt offset (+/- hh:mm).If the short format is selected, the abbreviated name is defined in TimeZoneInfo.
        /// The long format is computed on abbreviations (M, D, S, P, E); for example "Pacific Standard Time" becomes "PST".
        /// </summary>
        public string FormatTZOnly(SelralinDateTime.FormatPolicy fp)
        {
            string tzf = "";
            try
            {
                // Which name is shown depends on whether this instant is in daylight time in the
                // value's own zone; the names themselves come from TimeZoneInfo.
                string timeZone = tzi.IsDaylightSavingTime(timeStamp) ? tzi.DaylightName : tzi.StandardName;
                if (fp.LongTimeZoneName)
                {
                    tzf = timeZone;
                }
                else
                {
                    // The short form keeps the first character of each space-separated word, so
                    // Pacific Standard Time becomes PST.
                    char [] delimiter = { ' ' };
                    string[] parts = timeZone.Split(delimiter);
                    string abbrname = "";
                    foreach (string part in parts)
                    {
                        abbrname += part.Substring(0, 1);
                    }
                    tzf = abbrname;
                }
                
                // The offset goes after the name in parentheses, separated by a space.
                if (fp.TimeZoneOffset)
                {
                    // TimeZoneInfo has no == operator, so this compares references: only values
                    // that hold the TimeZoneInfo.Utc instance itself take this branch.
                    if (tzi == TimeZoneInfo.Utc)
                    {
                        tzf += " (00:00)"; // always show as 0 offset for UTC
                    }
                    else
                    {
                        tzf = tzf + " (" + new DateTimeOffset(timeStamp, tzi.GetUtcOffset(timeStamp)).ToString("zzz") + ")";
                    }
                }
            }
            finally
            {
            }
            return tzf;
        }

        /// <summary>
        /// Convert the entire timestamp to a display string.
        /// A policy element determines if the DOW is displayed; if the 24 hour format is displayed with seconds;
        /// if the date format is does not have leading zeros; if the long form of the timezone is displayed
        /// Localised to current culture, unless specified by the application - if policy allows this
        /// </summary>
        public string Format(SelralinDateTime.FormatPolicy fp)
        {
            return Format(fp, null);
        }

        /// <summary>
        /// Convert the entire timestamp to a display string.
        /// A policy element determines if the DOW is displayed; if the 24 hour format is displayed with seconds;
        /// if the date format is does not have leading zeros; if the long form of the timezone is displayed
        /// Localised to current culture, unless specified by the application - if policy allows this
        /// </summary>
        public string Format(SelralinDateTime.FormatPolicy fp, string culture)
        {
            // Each part is built on its own, with one space between parts. The culture argument
            // reaches the date and time parts, but the zone part always uses TimeZoneInfo's names.
            // Each of the first two parts switches and restores the culture separately, so the
            // switch happens twice per call.
            return FormatDateOnly(fp, culture) + " " + FormatTimeOnly(fp, culture) + " " + FormatTZOnly(fp);
        }

        /// <summary>
        /// Gets the date time format pattern based on current culture. 
        /// </summary>
        /// <returns>A string representing the date time format pattern.</returns>
        public static string FormatPattern()
        {
            // Unlike FormatDateOnly there is no en-US fallback: a thread culture missing from the
            // resource makes the indexer throw KeyNotFoundException.
            string pattern = dateFormatPatterns[System.Threading.Thread.CurrentThread.CurrentCulture.Name];
            // force the 3 letter format for MMM - by default .NET defines only
            // 28 out of 159 cultures with the 3 letter months
            // the culture definitions should probably all be overridden in .NET
            // For now we just enforce this at the SelralinDateTime level.
            pattern = pattern.Replace("MMMM", "MMM");

            // The weekday is always removed here, by the same cut-to-the-next-space rule
            // FormatDateOnly uses when the policy is off, so the pattern describes a plain date
            // for TryParse.
            int dowIndex = pattern.IndexOf("ddd");
            if (dowIndex >= 0)
            {
                int spaceAfterDow = pattern.IndexOf(' ', dowIndex);
                if (spaceAfterDow > dowIndex)
                    pattern = pattern.Substring(0, dowIndex) + pattern.Substring(spaceAfterDow + 1);
                else
                    pattern = pattern.Substring(0, dowIndex);
            }

            return pattern;
        }

        /// <summary>
        /// Converts the specified string representation of a number to its SelralinDateTime.TimeStamp equivalent. A return value indicates whether the conversion succeeded or failed.
        /// </summary>
        /// <example>
        /// <code>
        /// ;
        /// int number;
        /// bool result = Int32.TryParse(value, out number);
        /// </code>
        /// </example>
        /// <param name="value">value for conversion</param>
        /// <param name="result">reference to result</param>
        /// <returns> Boolean value; true if case is good; otherwise false.</returns>
        public static bool TryParse(string value, out SelralinDateTime result)
        {
            // A null value throws instead of returning false, unlike the framework TryParse
            // methods.
            if (value == null)
            {
                throw new ArgumentException("value parameter must be non-null");
            }

            // A fresh Now instance supplies the local zone and the object whose timeStamp field is
            // handed straight to TryParseExact as its out argument.
            result = Now;

            string format = FormatPattern();
            // Accepts only strings that match the current culture's date-only pattern from
            // FormatPattern, with extra white space allowed, so the parsed time is midnight. On
            // failure TryParseExact sets the field to DateTime.MinValue, so result is never null.
            // The constructors' gap check is not applied to the parsed value.
            return DateTime.TryParseExact(value, format, Thread.CurrentThread.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out result.timeStamp);
        }

        /// <summary>
        /// Returns a new SelralinDateTime instance that adds the specified number of ticks to the
        /// value of this instance.
        /// Adds to the resulting UTC timestamp, then converts to local. Consequently, if the local timestamp would be invalid,
        /// there would be an ArgumentException, even though the resulting timeStamp may be nominally within a valid local range
        /// (because of an arithmetic offset defect in the TimeZoneInfo implementation.
        /// 
        /// </summary>
        /// <param name="value">The number of ticks to add</param>
        /// <returns>A SelralinDateTime instance whose value is the sum of the date and time represented
        /// by this instance and the time respresented by value, expressed according to the time zone of this instance</returns>
        public SelralinDateTime AddTicks(Int64 value)
        {
            // The Add methods all follow this path: convert to a UTC instant, add there, convert
            // back to this zone. Elapsed time is therefore exact, while the wall-clock reading can
            // move across a daylight change.
            DateTime ts = SafeConvertTimeToUtc();
            DateTime result = ts.AddTicks(value);
            // ConvertTimeFromUtc returns Local kind for the machine zone and Utc kind for UTC; the
            // private constructor clears Local, so the result keeps the Kind rule. A sum outside
            // DateTime's range throws ArgumentOutOfRangeException.
            return new SelralinDateTime(TimeZoneInfo.ConvertTimeFromUtc(result, tzi), tzi);
        }

        /// <summary>
        /// Returns a new SelralinDateTime instance that adds the specified number of years to the
        /// value of this instance.
        /// Adds to the resulting UTC timestamp, then converts to local. Consequently, if the local timestamp would be invalid,
        /// there would be an ArgumentException, even though the resulting timeStamp may be nominally within a valid local range
        /// (because of an arithmetic offset defect in the TimeZoneInfo implementation.
        /// 
        /// </summary>
        /// <param name="value">The number of years to add.</param>
        /// <returns>A SelralinDateTime instance whose value is the sum of the date and time represented
        /// by this instance and the number of years represented by value, expressed according to the time zone of this instance.</returns>
        public SelralinDateTime AddYears(int value)
        {
            DateTime ts = SafeConvertTimeToUtc();
            // The year step is taken on the UTC date, not the local one, so 29 February moves to
            // 28 February in a non-leap year when the UTC date is the 29th.
            DateTime result = ts.AddYears(value);
            return new SelralinDateTime(TimeZoneInfo.ConvertTimeFromUtc(result, tzi), tzi);
        }

        /// <summary>
        /// Returns a new SelralinDateTime instance that adds the specified number of months to the
        /// value of this instance.
        /// Adds to the resulting UTC timestamp, then converts to local. Consequently, if the local timestamp would be invalid,
        /// there would be an ArgumentException, even though the resulting timeStamp may be nominally within a valid local range
        /// (because of an arithmetic offset defect in the TimeZoneInfo implementation.
        /// 
        /// </summary>
        /// <param name="value">The number of months to add.</param>
        /// <returns>An instance whose value is the sum of the date and time represented
        /// by this instance and months represented by value, expressed according to the time zone of this instance.</returns>
        public SelralinDateTime AddMonths(int value)
        {
            DateTime ts = this.SafeConvertTimeToUtc();
            // Months are also added on the UTC date, with the day clamped to the target month's
            // length: day 31 plus one month into a 30-day month gives day 30.
            DateTime result = ts.AddMonths(value);
            return new SelralinDateTime(TimeZoneInfo.ConvertTimeFromUtc(result, tzi), tzi);
        }

        /// <summary>
        ///
        /// Returns a new SelralinDateTime instance that adds the specified number of days to the
        /// value of this instance.
        /// Adds to the resulting UTC timestamp, then converts to local. Consequently, if the local timestamp would be invalid,
        /// there would be an ArgumentException, even though the resulting timeStamp may be nominally within a valid local range
        /// (because of an arithmetic offset defect in the TimeZoneInfo implementation.
        /// 
        /// </summary>
        /// <param name="value">The number of days to add.</param>
        /// <returns>An instance whose value is the sum of the date and time represented
        /// by this instance and the number of days represented by value, expressed according to the time zone of this instance.</returns>
        public SelralinDateTime AddDays(double value)
        {
            DateTime ts = this.SafeConvertTimeToUtc();
            // A day is added as 24 hours in UTC. With a one-hour daylight jump in between, 12:00
            // local at offset -5 is 17:00 UTC, plus one day is 17:00 UTC at offset -4, which reads
            // 13:00 local.
            DateTime result = ts.AddDays(value);
            return new SelralinDateTime(TimeZoneInfo.ConvertTimeFromUtc(result, tzi), tzi);
        }

        /// <summary>
        ///
        /// Returns a new SelralinDateTime instance that adds the specified number of hours to the
        /// value of this instance.
        /// Adds to the resulting UTC timestamp, then converts to local. Consequently, if the local timestamp would be invalid,
        /// there would be an ArgumentException, even though the resulting timeStamp may be nominally within a valid local range
        /// (because of an arithmetic offset defect in the TimeZoneInfo implementation.
        /// 
        /// </summary>
        /// <param name="value">The number of hours to add.</param>
        /// <returns>An instance whose value is the sum of the date and time represented
        /// by this instance and the number of hours represented by value, expressed according to the time zone of this instance.</returns>
        public SelralinDateTime AddHours(double value)
        {
            DateTime ts = this.SafeConvertTimeToUtc();
            // Fractional amounts are accepted. On .NET Framework, DateTime rounds the added amount
            // to the nearest millisecond, so 0.0000001 hours adds nothing.
            DateTime result = ts.AddHours(value);
            return new SelralinDateTime(TimeZoneInfo.ConvertTimeFromUtc(result, tzi), tzi);
        }

        /// <summary>
        ///
        /// Returns a new SelralinDateTime instance that adds the specified number of minutes to the
        /// value of this instance.
        /// Adds to the resulting UTC timestamp, then converts to local. Consequently, if the local timestamp would be invalid,
        /// there would be an ArgumentException, even though the resulting timeStamp may be nominally within a valid local range
        /// (because of an arithmetic offset defect in the TimeZoneInfo implementation.
        /// 
        /// </summary>
        /// <param name="value">The number of minutes to add.</param>
        /// <returns>An instance whose value is the sum of the date and time represented
        /// by this instance and the number of minutes represented by value, expressed according to the time zone of this instance.</returns>
        public SelralinDateTime AddMinutes(double value)
        {
            DateTime ts = this.SafeConvertTimeToUtc();
            // Same UTC path as AddHours; a fractional minute count is also rounded to whole
            // milliseconds before it is added.
            DateTime result = ts.AddMinutes(value);
            return new SelralinDateTime(TimeZoneInfo.ConvertTimeFromUtc(result, tzi), tzi);
        }

        /// <summary>
        ///
        /// Returns a new SelralinDateTime instance that adds the specified number of seconds to the
        /// value of this instance.
        /// Adds to the resulting UTC timestamp, then converts to local. Consequently, if the local timestamp would be invalid,
        /// there would be an ArgumentException, even though the resulting timeStamp may be nominally within a valid local range
        /// (because of an arithmetic offset defect in the TimeZoneInfo implementation.
        /// 
        /// </summary>
        /// <param name="value">The number of seconds to add.</param>
        /// <returns>An instance whose value is the sum of the date and time represented
        /// by this instance and the number of seconds represented by value, expressed according to the time zone of this instance.</returns>
        public SelralinDateTime AddSeconds(double value)
        {
            DateTime ts = this.SafeConvertTimeToUtc();
            // Same UTC path as the other Add methods; seconds never cause wall-time drift except
            // across a zone offset change.
            DateTime result = ts.AddSeconds(value);
            return new SelralinDateTime(TimeZoneInfo.ConvertTimeFromUtc(result, tzi), tzi);
        }

        /// <summary>
        ///
        /// Returns a new SelralinDateTime instance that adds the specified number of milliseconds to the
        /// value of this instance.
        /// Adds to the resulting UTC timestamp, then converts to local. Consequently, if the local timestamp would be invalid,
        /// there would be an ArgumentException, even though the resulting timeStamp may be nominally within a valid local range
        /// (because of an arithmetic offset defect in the TimeZoneInfo implementation.
        /// 
        /// </summary>
        /// <param name="value">The number of milliseconds to add.</param>
        /// <returns>An instance whose value is the sum of the date and time represented
        /// by this instance and the number of milliseconds represented by value, expressed according to the time zone of this instance.</returns>
        public SelralinDateTime AddMilliseconds(double value)
        {
            DateTime ts = this.SafeConvertTimeToUtc();
            // Same UTC path as the other Add methods, with the same millisecond rounding of
            // fractional amounts.
            DateTime result = ts.AddMilliseconds(value);
            return new SelralinDateTime(TimeZoneInfo.ConvertTimeFromUtc(result, tzi), tzi);
        }

        /// <summary>
        /// Two SelralinDateTime instances are equal whenever they have the same universal time,
        /// regardless of their set time zones
        /// </summary>
        public bool Equals(SelralinDateTime value)
        {
            // The cast to object makes this a reference test, so the overloaded == operator is not
            // involved.
            if (null == (object)value)
            {
                return false;
            }
            // Equality is by UTC instant only: 10:00 in UTC and 11:00 in a zone at +01:00 at that
            // moment are equal even though their zones differ.
            return EqualsHelper(this, value);
        }

        /// <summary>
        /// Two SelralinDateTime instances are equal whenever they have the same universal time,
        /// regardless of their set time zones
        /// </summary>
        public override bool Equals(object value)
        {
            // Any argument that is not a SelralinDateTime, a DateTime included, compares unequal.
            if (value == null || !(value is SelralinDateTime))
                return false;
            SelralinDateTime wdt = value as SelralinDateTime;
            return EqualsHelper(this, wdt);
        }

        /// <summary>
        /// Hashes the UTC instant, so values that Equals reports equal share a hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return SafeConvertTimeToUtc().GetHashCode();
        }

        /// <summary>
        /// implements relational equality for any two SelralinDateTime instances
        /// returns true if the two instances represent the same universal time (compared via
        /// .NET only) and the same time zone as SelralinDateTime objects. Does not handle nulls.
        /// </summary>
        /// <param name="t1">a SelralinDateTime instance (can be null)</param>
        /// <param name="t2">a SelralinDateTime instance (can be null)</param>
        /// <returns>returns true if the two instances represent the same universal time and the same time zone,
        /// false otherwise</returns>
        public static bool Equals(SelralinDateTime t1, SelralinDateTime t2)
        {
            // Two nulls are equal; exactly one null is unequal.
            if ((object)t1 == null && (object)t2 == null)
                return true;
            // These != tests go through the overloaded operator, which checks for null by
            // reference before touching either value's fields.
            return t1 != null && t2 != null && EqualsHelper(t1, t2);
        }

        /// <summary>
        /// Returns a new SelralinDateTime instance that adds the value of a SelralinTimeSpan instance to the value
        /// of this SelralinDateTime instance.
        /// Adds to the resulting UTC timestamp, then converts to local. Consequently, if the local timestamp would be invalid,
        /// there would be an ArgumentException, even though the resulting timeStamp may be nominally within a valid local range
        /// (because of an arithmetic offset defect in the TimeZoneInfo implementation.
        /// </summary>
        /// <param name="value">SelralinTimeSpan object to add</param>
        /// <returns>SelralinDateTime</returns>
        public SelralinDateTime Add(SelralinTimeSpan value)
        {
            DateTime ts = SafeConvertTimeToUtc();
            // The span is added to the UTC instant, so a one-day SelralinTimeSpan across a daylight
            // change moves the wall clock the same way AddDays does.
            DateTime result = ts.Add(value.timeSpan);
            return new SelralinDateTime(TimeZoneInfo.ConvertTimeFromUtc(result, tzi), tzi);
        }

        /// <summary>
        /// Returns a new SelralinDateTime instance whose value is the sum of the value of a SelralinDateTime
        /// instance and a SelralinTimeSpan instance.
        /// Adds to the resulting UTC timestamp, then converts to local. Consequently, if the local timestamp would be invalid,
        /// there would be an ArgumentException, even though the resulting timeStamp may be nominally within a valid local range
        /// (because of an arithmetic offset defect in the TimeZoneInfo implementation.
        /// </summary>
        /// <param name="d">The SelralinDateTime object to which to add the value of SelralinTimeSpan object</param>
        /// <param name="t">The SelralinTimeSpan object to add to the value of SelralinDateTime object</param>
        /// <returns>A SelralinDateTime object</returns>
        public static SelralinDateTime operator +(SelralinDateTime d, SelralinTimeSpan t)
        {
            // Same path as Add; the result keeps d's zone, and a null d throws
            // NullReferenceException.
            DateTime ts = d.SafeConvertTimeToUtc();
            DateTime result = ts + t.timeSpan;
            return new SelralinDateTime(TimeZoneInfo.ConvertTimeFromUtc(result, d.tzi), d.tzi);
        }

        /// <summary>
        /// Subtracts the specified time value expressed by means of a SelralinDateTime structure from the
        /// value of this instance.
        /// Adds to the resulting UTC timestamp, then converts to local. Consequently, if the local timestamp would be invalid,
        /// there would be an ArgumentException, even though the resulting timeStamp may be nominally within a valid local range
        /// (because of an arithmetic offset defect in the TimeZoneInfo implementation.
        /// <param name="value">A SelralinDateTime structure that represents the time value to be subtract from this instance</param>
        /// <returns> A SelralinTimeSpan instance whose value is the difference between the date and time represented by this instance
        /// and the time value represented by value.</returns>
        public SelralinTimeSpan Subtract(SelralinDateTime value)
        {
            // Both sides are converted to UTC before subtracting, so values in different zones
            // give the true elapsed time: 11:00 at +01:00 minus 10:00 at UTC is zero.
            DateTime ts2 = value.SafeConvertTimeToUtc();
            return new SelralinTimeSpan(SafeConvertTimeToUtc().Subtract(ts2));
        }

        /// <summary>
        ///
        /// Returns a new SelralinDateTime value that subtracts the value of a specified SelralinTimeSpan value
        /// from the value of this instance.
        /// Adds to the resulting UTC timestamp, then converts to local. Consequently, if the local timestamp would be invalid,
        /// there would be an ArgumentException, even though the resulting timeStamp may be nominally within a valid local range
        /// (because of an arithmetic offset defect in the TimeZoneInfo implementation.
        /// 
        /// </summary>
        /// <param name="d">A SelralinDateTime object to add to the value of SelralinTimeSpan object</param>
        /// <param name="t">A SelralinTimeSpan object to add to the value of SelralinDateTime object</param>
        /// <returns>Resultant SelralinDateTime object</returns>
        public SelralinDateTime Subtract(SelralinTimeSpan value)
        {
            DateTime ts = this.SafeConvertTimeToUtc();
            // Subtraction happens on the UTC instant, so crossing a daylight change shifts the
            // wall reading as AddDays does.
            DateTime result = ts.Subtract(value.timeSpan);
            return new SelralinDateTime(TimeZoneInfo.ConvertTimeFromUtc(result, tzi), tzi);
        }

        /// <summary>
        ///
        /// Defines an implicit conversion of a SelralinDateTime value to a SelralinTimeSpan value
        /// of object
        /// Adds to the resulting UTC timestamp, then converts to local. Consequently, if the local timestamp would be invalid,
        /// there would be an ArgumentException, even though the resulting timeStamp may be nominally within a valid local range
        /// (because of an arithmetic offset defect in the TimeZoneInfo implementation.
        /// 
        /// <param name="d">A SelralinDateTime object to subtract from SelralinTimeSpan object</param>
        /// <param name="t">A SelralinTimeSpan object to subtract from SelralinDateTime object</param>
        /// <returns>Resultant SelralinDateTime object</returns>
        public static SelralinTimeSpan operator -(SelralinDateTime d1, SelralinDateTime d2)
        {
            // Works like Subtract(SelralinDateTime); the operand order fixes the sign, so an earlier d1
            // gives a negative span.
            DateTime t1 = d1.SafeConvertTimeToUtc();
            DateTime t2 = d2.SafeConvertTimeToUtc();

            return new SelralinTimeSpan(t1 - t2);
        }

        /// <summary>
        ///
        /// Defines an implicit conversion of a SelralinDateTime value to a SelralinTimeSpan value
        /// of object
        /// Adds to the resulting UTC timestamp, then converts to local. Consequently, if the local timestamp would be invalid,
        /// there would be an ArgumentException, even though the resulting timeStamp may be nominally within a valid local range
        /// (because of an arithmetic offset defect in the TimeZoneInfo implementation.
        /// 
        /// <param name="d">A SelralinDateTime object to subtract from SelralinTimeSpan object</param>
        /// <param name="t">A SelralinTimeSpan object to subtract from SelralinDateTime object</param>
        /// <returns>Resultant SelralinDateTime object</returns>
        public static SelralinDateTime operator -(SelralinDateTime d, SelralinTimeSpan t)
        {
            // The result keeps d's zone; a null d throws.
            DateTime ts = d.SafeConvertTimeToUtc();
            DateTime result = ts - t.timeSpan;
            return new SelralinDateTime(TimeZoneInfo.ConvertTimeFromUtc(result, d.tzi), d.tzi);
        }

        /// <summary>
        ///
        /// Defines an equality operator for two SelralinDateTime values with null checks
        /// 
        /// </summary>
        /// <param name="d1">A SelralinDateTime object</param>
        /// <param name="d2">A SelralinDateTime object</param>
        /// <returns>True if d1 equals d2 object, false otherwise</returns>
        public static bool operator ==(SelralinDateTime d1, SelralinDateTime d2)
        {
            // The object casts stop this operator from calling itself. Two nulls are equal, and
            // one null is unequal.
            if ((object)d1 == null && (object)d2 == null)
                return true;
            return (object)d1 != null && (object)d2 != null && EqualsHelper(d1, d2);
        }

        /// <summary>
        ///
        /// Defines an inequality operator for two SelralinDateTime values with null checks
        /// 
        /// </summary>
        /// <param name="d1">A SelralinDateTime object</param>
        /// <param name="d2">A SelralinDateTime object</param>
        /// <returns>True if d1 is not equal to d2 object, false if they are equal</returns>
        public static bool operator !=(SelralinDateTime d1, SelralinDateTime d2)
        {
            if ((object)d1 == null && (object)d2 == null)
                return false;
            // Returns true when exactly one side is null. EqualsHelper runs only when both are
            // non-null, because || stops at the first true operand.
            return !(((object)d1 != null) && ((object)d2 != null)) || !EqualsHelper(d1, d2);
        }

        /// <summary>
        ///
        /// Defines a greater-than condition operator for two SelralinDateTime values
        /// 
        /// </summary>
        /// <param name="d1">First SelralinDateTime object</param>
        /// <param name="d2">Second SelralinDateTime object</param>
        /// <returns>True if d1 is greater than d2 object, false if not</returns>
        public static bool operator >(SelralinDateTime d1, SelralinDateTime d2)
        {
            // The ordering operators convert both sides to UTC and have no null checks, so a null
            // operand throws NullReferenceException. For non-null values they agree with
            // CompareTo.
            DateTime ts1 = d1.SafeConvertTimeToUtc();
            DateTime ts2 = d2.SafeConvertTimeToUtc();
            return ts1 > ts2;
        }

        /// <summary>
        ///
        /// Defines a greater-than or equal to condition operator for two SelralinDateTime objects
        /// 
        /// </summary>
        /// <param name="d1">First SelralinDateTime object</param>
        /// <param name="d2">Second SelralinDateTime object</param>
        /// <returns>True if d1 is greater than or equal to d2 object, false if not</returns>
        public static bool operator >=(SelralinDateTime d1, SelralinDateTime d2)
        {
            DateTime ts1 = d1.SafeConvertTimeToUtc();
            DateTime ts2 = d2.SafeConvertTimeToUtc();
            return ts1 >= ts2;
        }

        /// <summary>
        /// Defines a less-than condition operator for two SelralinDateTime objects.
        /// 
        /// </summary>
        /// <param name="d1">First SelralinDateTime object</param>
        /// <param name="d2">Second SelralinDateTime object</param>
        /// <returns>True if d1 is less than d2 object, false if not</returns>
        public static bool operator <(SelralinDateTime d1, SelralinDateTime d2)
        {
            DateTime ts1 = d1.SafeConvertTimeToUtc();
            DateTime ts2 = d2.SafeConvertTimeToUtc();
            return ts1 < ts2;
        }

        /// <summary>
        /// Defines a less-than or equal to condition operator for two SelralinDateTime objects.
        /// 
        /// </summary>
        /// <param name="d1">First SelralinDateTime object</param>
        /// <param name="d2">Second SelralinDateTime object</param>
        /// <returns>True if d1 is less than or equal to d2 object, false if not</returns>
        public static bool operator <=(SelralinDateTime d1, SelralinDateTime d2)
        {
            DateTime ts1 = d1.SafeConvertTimeToUtc();
            DateTime ts2 = d2.SafeConvertTimeToUtc();
            return ts1 <= ts2;
        }

        /// <summary>
        ///
        /// Compares the universal time value of this instance to the value of some other instance.
        /// Value can be null.
        /// </summary>
        /// <returns></returns>
        public int CompareTo(SelralinDateTime value)
        {
            // not sure this is really useful since the "ordering" of null is unknown
            if ((object)value == null)
            {
                // A null argument orders before every value, so this instance compares as greater.
                return 1;
            }

            // Both instants are found through the same gap-shifting conversion that equality uses,
            // so CompareTo returns 0 exactly when Equals is true.
            DateTime ts1 = SafeConvertTimeToUtc();
            DateTime ts2 = value.SafeConvertTimeToUtc();
            if (ts1 > ts2)
            {
                return 1;
            }
            else if (ts1 < ts2)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Method will successfully return the argument zero on a successful comparison,
        /// it returns a positive or negative number if the SelralinDateTime has a non-zero value.
        /// </summary>
        /// <param name="value">A SelralinDateTime instance</param>
        /// <returns>A signed number indicating the relative values of this instance and the value parameter.</returns>
        /// <exception cref="System.ArgumentException">value is not a SelralinDateTime </exception>
        public int CompareTo(object value)
        {
            // The same null rule as the typed overload.
            if (value == null)
            {
                return 1;
            }
            if (!(value is SelralinDateTime))
            {
                // A boxed DateTime or any other type is rejected rather than converted.
                throw new ArgumentException("value parameter must be a SelralinDateTime");
            }
            return CompareTo((SelralinDateTime)value);
        }

        /// <summary>
        ///
        /// implements relational equality for any two DateTime instances
        /// returns true if the two instances represent the same universal time (compared via
        /// .NET only) and the same time zone as SelralinDateTime objects
        /// 
        /// </summary>
        /// <param name="wdtA">A SelralinDateTime instance</param>
        /// <param name="wdtB">A SelralinDateTime instance</param>
        /// <returns>True if the two instances represent the same universal time and the same time zone,
        /// False otherwise</returns>
        private static bool EqualsHelper(SelralinDateTime wdtA, SelralinDateTime wdtB)
        {
            // Zones are not compared, only instants. A value whose time lies in a gap is shifted
            // first, so it can equal the instant one daylight delta later.
            DateTime ts1 = wdtA.SafeConvertTimeToUtc();
            DateTime ts2 = wdtB.SafeConvertTimeToUtc();
            return ts1.Equals(ts2);
        }

        /// <summary>
        /// Converts the value of the current SelralinDateTime object to its equivalent string representation
        /// in the Oracle Date Time format (yyyy/MM/dd HH:mm:ss.fffffff nnn) where nnn is a POSIX time
        /// zone from I_TimeZoneNames. 
        /// </summary>
        /// <returns>A string value in IDL (yyyy/MM/dd HH:mm:ss.fffffff ORACLE_TIMEZONE) format</returns>
        public override string ToString()
        {
            // The invariant culture keeps the slashes, colons and digits fixed; under another
            // culture the / in the pattern would become that culture's date separator. Seven
            // fraction digits carry the full 100-nanosecond tick, so FromString can restore the
            // exact wall time.
            string timeStampString = timeStamp.ToString("yyyy/MM/dd HH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture);
            // The zone name comes from DatabaseTimeZone, so an unmapped zone throws here, and a
            // daylight-time value can carry a combined name such as EST5EDT.
            timeStampString += " " + DatabaseTimeZone;
            return timeStampString;
        }

        /// <summary>
        /// Converts the specified string representation of a number to its SelralinDateTime equivalent.
        /// Note that the Time Zone must be present in I_TimeZoneNames or an exception will be thrown.
        /// </summary>
        /// <param name="sval">The specified string representation</param>
        /// <returns>SelralinDateTime</returns>
        /// <exception cref="CorInvalidTimeZoneException"> When time zone not defined on the I_TimeZoneNames. </exception> 
        /// <exception cref="ArgumentException"> When the specified string representation is invalid. </exception>
        /// <example>
        /// <code>
        ///     //SelralinDateTime message = SelralinDateTime.FromString(serializableString);
        /// </code>
        /// </example>
        public static SelralinDateTime FromString(string sval)
        {
            // MinValue builds a new instance on each call, so it can serve as a writable result,
            // whose zone stays UTC until it is replaced below.
            SelralinDateTime result = MinValue;

            if (sval == null)
            {
                throw new ArgumentException("the sval parameter must be non-null");
            }
            // The zone is everything after the last space, since the timestamp part contains a
            // space of its own. With no space at all, idx is -1, Substring throws, and the catch
            // turns that into ArgumentException.
            int idx = sval.LastIndexOf(' ');
            try
            {
                // ParseExact with this pattern gives an Unspecified-kind value. The field is set
                // directly, so no gap check is applied to the parsed time.
                result.timeStamp = System.DateTime.ParseExact(sval.Substring(0, idx), "yyyy/MM/dd HH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                throw new ArgumentException("Invalid SelralinDateTime serialized value - " + sval + " - bad timestamp");
            }

            string tzn = sval.Substring(idx + 1);
            // A registered Oracle name, which must be upper case, takes precedence over reading
            // the text as an offset.
            if (oraToDnTZNames.ContainsKey(tzn))
            {
                result.tzi = TimeZoneInfo.FindSystemTimeZoneById(oraToDnTZNames[tzn]);
            }
            else
            {
                TimeSpan offset = new TimeSpan();

                // A leading plus is stripped before parsing: +05:30 becomes 05:30 and parses as
                // five and a half hours, while -05:00 keeps its sign and parses as minus five
                // hours.
                if (tzn[0] == '+') // allow >UTC timezone offsets
                    tzn = tzn.Substring(1);

                if (TimeSpan.TryParse(tzn, out offset))
                {
                    // match by timeoffset to a .NET name and see if we have found the creator's timezone
                    // if a t/z doesn't exist in this culture, we fall necessarily into an except clause here                   
                    foreach (TimeZoneInfo tzinfo in TimeZoneInfo.GetSystemTimeZones())
                    {
                        // The offset is matched at the parsed wall time, so daylight rules count.
                        // The first system zone, in GetSystemTimeZones order, whose offset at that
                        // time equals the parsed span is taken, and the match ends the method.
                        if (offset == tzinfo.GetUtcOffset(result.timeStamp))
                        {
                            // this is logically equivalent, while being semantically broken,
                            // and may be a candidate for future improvement; whether time zone always wins
                            // is a potential issue.
                            result.tzi = tzinfo;
                            return result;
                        }
                    }
                    // Reached when no installed zone has that offset at that wall time.
                    throw new
                        Talrelor.Lib.CorInvalidTimeZoneException("DatabaseTimeZone " + tzn + " not defined in I_TimeZoneNames resource.");
                }
                else
                {
                    // Reached when the text is neither a registered name nor a parsable offset.
                    throw new
                        Talrelor.Lib.CorInvalidTimeZoneException("databaseTimeZone " + tzn + " not defined in I_TimeZoneNames resource.");
                }
            }
            return result;
        }

        public static SelralinDateTime FromString(string sval, string format)
        {
            // This overload parses only the time. The zone stays UTC from MinValue whatever the
            // text describes, and the format string is read with the invariant culture.
            SelralinDateTime result = MinValue;

            if (sval == null)
            {
                throw new ArgumentException("the sval parameter must be non-null");
            }

            try
            {
                result.timeStamp = System.DateTime.ParseExact(sval, format, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // Any parse failure, including a null format, is reported as ArgumentException
                // with the input text in the message.
                throw new ArgumentException("Invalid SelralinDateTime serialized value - " + sval + " - bad timestamp");
            }
            return result;
        }

        /// <summary>
        /// Support XmlSerialization - marshal this SelralinDateTime to XML writer.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            // The element content is exactly the ToString form, so a value whose zone is unmapped
            // cannot be serialized.
            writer.WriteString(this.ToString());
        }

        /// <summary>
        /// Support IXmlSerializable - marshal this SelralinDateTime from XML reader.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // The reader must sit on the element start. ReadString takes the element's text, and
            // ReadEndElement then consumes the closing tag, leaving the reader after the element.
            SelralinDateTime wdt = SelralinDateTime.FromString(reader.ReadString());
            reader.ReadEndElement();

            // The fields are copied into this instance because the serializer keeps the object it
            // created, not the one FromString returned.
            this.timeStamp = wdt.timeStamp;
            this.tzi = wdt.tzi;
        }

        /// <summary>
        /// Support IXmlSerializable - return the XML schema for structure serialization/deserialization.
        /// </summary>
        public XmlSchema GetSchema()
        {
            // No schema is supplied; the element holds plain text in the ToString form.
            return null;
        }

        /// <summary>
        /// The time zone names type -
        /// An expressive collection type - implements IList<TimeZoneName>
        /// NOTE: XmlSerializer handles only expressive list types.
        /// </summary>
        public class TimeZoneNames : List<TimeZoneName>
        {
            /// <summary>
            /// XmlSerializer needs a public parameterless constructor to build this list when the
            /// static constructor reads the zone-name resource.
            /// </summary>
            public TimeZoneNames()
                : base()
            {
            }
        }

        /// <summary>
        /// The date/time format pattern type -
        /// An expressive collection type - implements IList<DateFormatPattern>
        /// NOTE: XmlSerializer handles only expressive list types.
        /// </summary>
        public class DateFormatPatterns : List<DateFormatPattern>
        {
            /// <summary>
            /// XmlSerializer needs a public parameterless constructor to build this list when the
            /// static constructor reads the date-pattern resource.
            /// </summary>
            public DateFormatPatterns()
                : base()
            {
            }
        }

        /// <summary>
        /// A simple way to control the use of SelralinDateTime format policy - receving code should interpret each value as "use or not use" as indicated
        /// Added a global codepoint with this behaviour for use in host policy sections. Values are "ltnn.hh24.dow.tzo"
        /// where nn is 0 or 1, yy is 0 or 1 and zz is 0 or 1
        /// This is now used to specify the display format policy of a Channel (DisplayOnly=true).
        /// </summary>
        public struct FormatPolicy : IXmlSerializable
        {
            /// <summary>
            /// The flags are read by the formatting methods: DayOfWeek by FormatDateOnly, Hour24 by
            /// FormatTimeOnly, LongTimeZoneName and TimeZoneOffset by FormatTZOnly.
            /// </summary>
            public bool DayOfWeek;
            public bool Hour24;
            public bool LongTimeZoneName;
            public bool TimeZoneOffset;

            /// <summary>
            /// Arguments come in the same order as the text form: weekday, 24-hour, long zone name,
            /// offset.
            /// </summary>
            public FormatPolicy(bool dow, bool h24, bool ltzn, bool tzo)
            {
                DayOfWeek = dow;
                Hour24 = h24;
                LongTimeZoneName = ltzn;
                TimeZoneOffset = tzo;
            }

            /// <summary>
            /// As the four-argument form, with the offset flag off.
            /// </summary>
            public FormatPolicy(bool dow, bool h24, bool ltzn)
                : this(dow, h24, ltzn, false)
            {
            }

            public override string ToString()
            {
                // Flags are written as 1 or 0 in field order, joined by commas with no spaces; all
                // flags on gives 1,1,1,1.
                string result = ((DayOfWeek) ? "1," : "0,");
                result += ((Hour24) ? "1," : "0,");
                result += ((LongTimeZoneName) ? "1," : "0,");
                result += ((TimeZoneOffset) ? "1" : "0");
                return result;
            }

            public void FromString(string sval)
            {
                // A null value throws instead of leaving the flags unchanged.
                if (sval == null)
                {
                    throw new ArgumentException("the sval parameter must be non-null");
                }

                char[] delimiter = { ',' };
                string[] vals = sval.Split(delimiter);

                // Exactly four comma-separated values are required; a trailing comma makes five
                // values and is rejected.
                if (vals.Length != 4)
                {
                    throw new ArgumentException("Invalid SelralinDateTime.FormatPolicy serialized value - wrong number of values");
                }

                // Each flag is true only for the exact text 1, so 1,1,0,1 sets every flag except
                // LongTimeZoneName, and values such as true or a padded 1 read as false.
                DayOfWeek = (vals[0] == "1");
                Hour24 = (vals[1] == "1");
                LongTimeZoneName = (vals[2] == "1");
                TimeZoneOffset = (vals[3] == "1");
            }

            /// <summary>
            /// Support XmlSerialization - marshal this SelralinDateTime.FormatPolicy to XML writer.
            /// </summary>
            public void WriteXml(XmlWriter writer)
            {
                // The text matches ToString, so ReadXml can read it back through FromString.
                writer.WriteString(this.ToString());
            }

            /// <summary>
            /// Support IXmlSerializable - marshal this SelralinDateTime.FormatPolicy from XML reader.
            /// </summary>
            public void ReadXml(XmlReader reader)
            {
                // Updates this struct in place, then consumes the end tag as SelralinDateTime.ReadXml
                // does.
                this.FromString(reader.ReadString());
                reader.ReadEndElement();
            }
            
            /// <summary>
            /// Support IXmlSerializable - return the XML schema for structure serialization/deserialization.
            /// </summary>
            public XmlSchema GetSchema()
            {
                return null;
            }
        }
    }
}
