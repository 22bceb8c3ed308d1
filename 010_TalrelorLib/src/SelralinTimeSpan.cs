/*
 * Wraps a TimeSpan in a reference type that compares, orders and does arithmetic by its tick
 * count. It writes itself to XML as a sign, a day count, a space, then hh:mm:ss and a seven-digit
 * fraction. ToString builds that text from TimeSpan's own canonical string, and FromString
 * reverses it by rebuilding the canonical d.hh:mm:ss.fffffff form for TimeSpan.Parse, so the two
 * must change together. WriteXml and ReadXml call exactly that pair, and ReadXml overwrites the
 * single TimeSpan field that every other member reads. Format and TryParse instead use TimeSpan's
 * plain canonical text, which FromString rejects.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Talrelor.Lib
{
    /// <summary>
    /// Represents the difference between two times.	
    /// <para>
    /// It is a straight delegate wrapper of TimeSpan.
    /// </para>
    /// </summary>
    [Serializable]
    [XmlRoot("selralinTimeSpan", Namespace = "urn:www.vendor.example/Core")]
    public class SelralinTimeSpan : IXmlSerializable, IComparable, IComparable<SelralinTimeSpan>, IEquatable<SelralinTimeSpan>
    {
        /// <summary>
        /// Sole state of an instance: every property, operator and comparison reads it, while
        /// FromString, TryParse and ReadXml assign it after construction, so an instance's value
        /// can change after it is created.
        /// </summary>
        internal TimeSpan timeSpan;

        /// <summary>
        /// Tick conversion factors taken from TimeSpan, where one tick is 100 nanoseconds; for
        /// example TicksPerDay is 864,000,000,000 and TicksPerHour is 36,000,000,000.
        /// </summary>
        public readonly static long TicksPerDay = TimeSpan.TicksPerDay;
        public readonly static long TicksPerHour = TimeSpan.TicksPerHour;
        public readonly static long TicksPerMillisecond = TimeSpan.TicksPerMillisecond;
        public readonly long TicksPerSecond = TimeSpan.TicksPerSecond;
        public readonly static long TicksPerMinute = TimeSpan.TicksPerMinute;
        /// <summary>
        /// Gives a zero interval; XmlSerializer needs a parameterless constructor to create the
        /// object before it calls ReadXml.
        /// </summary>
        public SelralinTimeSpan() { this.timeSpan = default(TimeSpan); }
        /// <summary>Initializes a new instance of the TimeSpan class with the specified number of ticks.</summary>
        /// <param name="ticks">A time period expressed in 100-nanosecond units</param>
        public SelralinTimeSpan(long ticks) { this.timeSpan = new TimeSpan(ticks); }
        /// <summary>Initializes a new instance of the SelralinTimeSpan class to a specified number of hours, minutes, and seconds.</summary>
        /// <param name="hours">Number of hours</param>
        /// <param name="minutes">Number of minutes</param>
        /// <param name="seconds">Number of seconds</param>
        public SelralinTimeSpan(int hours, int minutes, int seconds) { this.timeSpan = new TimeSpan(hours, minutes, seconds); }

        /// <summary>Initializes a new instance of the SelralinTimeSpan class to a specified number of days, hours, minutes, and seconds.</summary>
        /// <param name="days">Number of days</param>
        /// <param name="hours">Number of hours</param>
        /// <param name="minutes">Number of minutes</param>
        /// <param name="seconds">Number of seconds</param>
        public SelralinTimeSpan(int days, int hours, int minutes, int seconds) { this.timeSpan = new TimeSpan(days, hours, minutes, seconds); }

        /// <summary>Initializes a new instance of the SelralinTimeSpan class to a specified number of days, hours, minutes, and seconds.</summary>
        /// <param name="days">Number of days</param>
        /// <param name="hours">Number of hours</param>
        /// <param name="minutes">Number of minutes</param>
        /// <param name="seconds">Number of seconds</param>
        /// <param name="milliseconds">Number of milliseconds</param>
        public SelralinTimeSpan(int days, int hours, int minutes, int seconds, int milliseconds) { this.timeSpan = new TimeSpan(days, hours, minutes, seconds, milliseconds); }

        /// <summary>
        /// Stores the given TimeSpan unchanged; the static properties, the From factories and the
        /// arithmetic members all build their results through this constructor.
        /// </summary>
        public SelralinTimeSpan(TimeSpan ts) { this.timeSpan = ts; }

        /// <summary>Represents the zero TimeSpan value. This field is read-only.</summary>
        public static SelralinTimeSpan Zero { get { return new SelralinTimeSpan(TimeSpan.Zero); } }
        /// <summary>Represents the minimum TimeSpan value. This field is read-only. </summary>
        public static SelralinTimeSpan MinValue { get { return new SelralinTimeSpan(TimeSpan.MinValue); } }
        /// <summary>Represents the maximum TimeSpan value. This field is read-only.</summary>
        public static SelralinTimeSpan MaxValue { get { return new SelralinTimeSpan(TimeSpan.MaxValue); } }
        /// <summary>Gets the number of ticks that represent the value of the current TimeSpan structure. </summary>
        /// <value>The number of ticks contained in this instance.</value>
        public long Ticks { get { return this.timeSpan.Ticks; } }

        /// <summary>Gets the number of days represented by the current SelralinTimeSpan structure. </summary>
        /// <value>The number of whole and fractional days represented by the current SelralinTimeSpan structure.</value>
        public double TotalDays { get { return this.timeSpan.TotalDays; } }

        /// <summary>Gets the number of hours represented by the current SelralinTimeSpan structure.</summary>
        /// <value>The number of whole and fractional hours represented by the current SelralinTimeSpan structure.</value>
        public double TotalHours { get { return this.timeSpan.TotalHours; } }

        /// <summary>Gets the number of minutes represented by the current SelralinTimeSpan structure. </summary>
        /// <value>The number of whole and fractional minutes represented by the current SelralinTimeSpan structure.</value>
        public double TotalMinutes { get { return this.timeSpan.TotalMinutes; } }

        /// <summary>Gets the number of seconds represented by the current SelralinTimeSpan structure.</summary>
        /// <value> The number of whole and fractional seconds represented by the current SelralinTimeSpan structure.</value>
        public double TotalSeconds { get { return this.timeSpan.TotalSeconds; } }

        /// <summary>Gets the number of milliseconds represented by the current SelralinTimeSpan structure. </summary>
        /// <value>The number of whole and fractional milliseconds represented by the current SelralinTimeSpan structure.</value>
        public double TotalMilliseconds { get { return this.timeSpan.TotalMilliseconds; } }

        /// <summary>Gets the days component of the time interval represented by the current SelralinTimeSpan structure. </summary>
        /// <value>The day component of the current SelralinTimeSpan structure.</value>
        public int Days { get { return this.timeSpan.Days; } }

        /// <summary>Gets the hours component of the time interval represented by the current SelralinTimeSpan structure. </summary>
        /// <value>The hours component of the current SelralinTimeSpan structure.</value>
        public int Hours { get { return this.timeSpan.Hours; } }

        /// <summary>Gets the minutes component of the time interval represented by the current SelralinTimeSpan structure. </summary>
        /// <value>The minutes component of the current SelralinTimeSpan structure.</value>
        public int Minutes { get { return this.timeSpan.Minutes; } }

        /// <summary>Gets the seconds component of the time interval represented by the current SelralinTimeSpan structure. </summary>
        /// <value>The seconds component of the current SelralinTimeSpan structure.</value>
        public int Seconds { get { return this.timeSpan.Seconds; } }

        /// <summary>Gets the milliseconds component of the time interval represented by the current SelralinTimeSpan structure.</summary>
        /// <value>The milliseconds component of the current SelralinTimeSpan structure.</value>
        public int Milliseconds { get { return this.timeSpan.Milliseconds; } }

        /// <summary>
        /// Lets an instance be used wherever a TimeSpan is expected; the argument must be non-null
        /// because its field is read directly, and CompareTo(object) relies on this conversion.
        /// </summary>
        public static implicit operator TimeSpan(SelralinTimeSpan t) { return t.timeSpan; }
        /// <summary>Returns a value that indicates whether the value of this instance is equal to the value of the specified SelralinTimeSpan instance.</summary>
        /// <returns> true if the value of the value parameter is equal to the value of this instance; otherwise, false.</returns>
        /// <param name="value">The object to compare to this instance.</param>
        /// <filterpriority>2</filterpriority>
        public bool Equals(SelralinTimeSpan value)
        {
            // Cast to object so this is a plain reference test rather than a call to the
            // overloaded == operator.
            if (null == (object)value)
                return false;
            // Equality is by value: two distinct instances with the same tick count are equal.
            return EqualsHelper(this, value);
        }

        /// <summary>Returns a value indicating whether the value of this instance is equal to the value of the specified object.</summary>
        /// <returns> true if the obj parameter is a SelralinTimeSpan object and its value is equal to the value of this instance; otherwise, false.</returns>
        /// <param name="value">The object to compare to this instance.</param>
        /// <filterpriority>2</filterpriority>
        public override bool Equals(object value)
        {
            // Any other type, including a boxed TimeSpan with the same ticks, compares unequal.
            if (value == null || !(value is SelralinTimeSpan))
                return false;
            SelralinTimeSpan sp = value as SelralinTimeSpan;
            // The type test above guarantees sp is non-null here, which EqualsHelper needs because
            // it reads sp's field.
            return EqualsHelper(this, sp);
        }

        /// <summary>Returns the hash code for this instance.</summary>
        /// <returns>A 32-bit signed integer hash code.</returns>
        /// <filterpriority>2</filterpriority>
        public override int GetHashCode() { return this.timeSpan.GetHashCode(); }

        /// <summary>Returns a new SelralinTimeSpan that adds a user-supplied SelralinTimeSpan to a time interval represented by a current TimeSpan object.</summary>
        /// <returns>A SelralinTimeSpan whose value is the sum of the current TimeSpan object plus the user-defined SelralinTimeSpan object..</returns>
        /// <param name="ts">The time interval to add to the current SelralinTimeSpan object.</param>
        public SelralinTimeSpan Add(SelralinTimeSpan ts) { return new SelralinTimeSpan(this.timeSpan.Add(ts.timeSpan)); }


        /// <summary>Returns a new SelralinTimeSpan object that subtracts a user-supplied SelralinTimeSpan object from the time interval represented by the current SelralinTimeSpan object.</summary>
        /// <returns>A new SelralinTimeSpan object whose value is the result of the value of the current SelralinTimeSpan object minus the value of the user-defined SelralinTimeSpan object.</returns>
        ///<param name="ts">The SelralinTimeSpan object to subtract from the current SelralinTimeSpan object.</param>
        public SelralinTimeSpan Subtract(SelralinTimeSpan ts) { return new SelralinTimeSpan(this.timeSpan.Subtract(ts.timeSpan)); }

        /// <summary>Adds two time intervals.</summary>
        /// <returns>A SelralinTimeSpan whose value is the sum of the  time intervals  represented by t1 and t2. </returns>
        /// <param name="t1">The first time interval to add.</param>
        /// <param name="t2">The second time interval to add</param>
        public static SelralinTimeSpan operator +(SelralinTimeSpan t1, SelralinTimeSpan t2) { return new SelralinTimeSpan(t1.timeSpan + t2.timeSpan); }

        /// <summary>Subtracts a specified time interval from another specified time interval.</summary>
        /// <returns>A SelralinTimeSpan whose value is the result of the value of the t1 parameter minus the value of the t2 parameter.</returns>
        /// <param name="t1">The time interval to be subtracted from</param>
        /// <param name="t2">The time interval to subtract</param>
        public static SelralinTimeSpan operator -(SelralinTimeSpan t1, SelralinTimeSpan t2) { return new SelralinTimeSpan(t1.timeSpan - t2.timeSpan); }

        /// <summary>Determines whether two specified SelralinTimeSpan instances are equal.</summary>
        /// <returns>true if the values of t1 and t2 are equal; otherwise, false.</returns>
        /// <param name="t1">The first time interval to compare.</param>
        /// <param name="t2">The second time interval to compare.</param>
        public static bool operator ==(SelralinTimeSpan t1, SelralinTimeSpan t2)
        {
            // Nulls are settled before EqualsHelper runs: both null gives true and exactly one
            // null gives false, so EqualsHelper only sees two non-null operands from here.
            if (null == (object)t1 && null == (object)t2) return true;
            if ((null == (object)t1 && null != (object)t2) || (null != (object)t1 && null == (object)t2)) return false;
            return EqualsHelper(t1, t2);
        }

        /// <summary>Determines whether two specified SelralinTimeSpan instances are not equal.</summary>
        /// <returns>true if the values of t1 and t2 are not equal; otherwise, false.</returns>
        /// <param name="t1">The first time interval to compare.</param>
        /// <param name="t2">The second time interval to compare.</param>
        public static bool operator !=(SelralinTimeSpan t1, SelralinTimeSpan t2)
        {
            // Each result is the inverse of the matching case in ==, so a != b always equals !(a
            // == b), including when either side is null.
            if (null == (object)t1 && null == (object)t2) return false;
            if ((null == (object)t1 && null != (object)t2) || (null != (object)t1 && null == (object)t2)) return true;
            return !EqualsHelper(t1, t2);
        }

        /// <summary>Determines whether one specified SelralinTimeSpan is greater than another specified SelralinTimeSpan.</summary>
        /// <returns>true if t1 is greater than t2; otherwise, false.</returns>
        /// <param name="t1">The first time interval to compare.</param>
        /// <param name="t2">The second time interval to compare.</param>
        public static bool operator >(SelralinTimeSpan t1, SelralinTimeSpan t2) { return (t1.timeSpan > t2.timeSpan); }

        /// <summary>Determines whether one specified SelralinTimeSpan is greater than or equal to another specified SelralinTimeSpan.</summary>
        /// <returns>true if t1 is greater than or equal to t2; otherwise, false.</returns>
        /// <param name="t1">The first time interval to compare.</param>
        /// <param name="t2">The second time interval to compare.</param>
        public static bool operator >=(SelralinTimeSpan t1, SelralinTimeSpan t2) { return (t1.timeSpan >= t2.timeSpan); }

        /// <summary>Determines whether one specified SelralinTimeSpan is less than another specified SelralinTimeSpan.</summary>
        /// <returns>true if t1 is less than t2; otherwise, false.</returns>
        /// <param name="t1">The first time interval to compare.</param>
        /// <param name="t2">The second time interval to compare.</param>
        public static bool operator <(SelralinTimeSpan t1, SelralinTimeSpan t2) { return (t1.timeSpan < t2.timeSpan); }

        /// <summary>Determines whether one specified SelralinTimeSpan is less than or equal to another specified SelralinTimeSpan.</summary>
        /// <returns>true if t1 is less than or equal to t2; otherwise, false.</returns>
        /// <param name="t1">The first time interval to compare.</param>
        /// <param name="t2">The second time interval to compare.</param>
        public static bool operator <=(SelralinTimeSpan t1, SelralinTimeSpan t2) { return (t1.timeSpan <= t2.timeSpan); }

        #region IComparable Implementation

        /// <summary>Compares this instance to a specified SelralinTimeSpan and indicates whether this instance is shorter than, equal to, or longer than the specified SelralinTimeSpan.</summary>
        /// <returns>A signed number indicating the relative values of this instance and the value parameter.Less than zero if this instance is shorter than value.Zero if this instance is equal to value.Greater than zero if this instance is longer than value.</returns>
        /// <param name="value">The object to compare to this instance.</param>
        /// <exception cref="System.ArgumentException">The value parameter is not a SelralinTimeSpan.</exception>
        /// <filterpriority>2</filterpriority>
        public int CompareTo(SelralinTimeSpan value)
        {
            // A null argument sorts before any instance, so 1 is returned instead of throwing;
            // otherwise TimeSpan orders the tick counts, e.g. one hour against 90 minutes gives a
            // negative number.
            if ((object)value == null)
                return 1;
            return this.timeSpan.CompareTo(value.timeSpan);
        }

        /// <summary>Compares this instance to a specified SelralinTimeSpan and indicates whether this instance is shorter than, equal to, or longer than the specified SelralinTimeSpan.</summary>
        /// <returns>A signed number indicating the relative values of this instance and the value parameter.Less than zero if this instance is shorter than value.Zero if this instance is equal to value.Greater than zero if this instance is longer than value.</returns>
        /// <param name="value">The object to compare to this instance.</param>
        /// <exception cref="System.ArgumentException">The value parameter is not a SelralinTimeSpan.</exception>
        /// <filterpriority>2</filterpriority>
        public int CompareTo(object value)
        {
            if (value == null)
                return 1;
            // Only this type is accepted; a raw TimeSpan argument throws here even though an
            // instance converts implicitly to TimeSpan.
            if (!(value is SelralinTimeSpan))
            {
                throw new ArgumentException("value parameter must be a SelralinTimeSpan");
            }
            // The cast unwraps through the implicit conversion to TimeSpan, so the ordering
            // matches CompareTo(SelralinTimeSpan).
            return timeSpan.CompareTo((TimeSpan) ((SelralinTimeSpan)value));
        }
        #endregion

        /// <summary>
        /// Shared value test behind both Equals overloads and the == and != operators.
        /// </summary>
        private static bool EqualsHelper(SelralinTimeSpan wtsA, SelralinTimeSpan wtsB)
        {
            // Both null counts as equal; if only one is null the next line throws, so the callers
            // screen that case first.
            if (null == (object)wtsA && null == (object)wtsB) return true;
            return wtsA.timeSpan.Equals(wtsB.timeSpan);
        }

        /// <summary>
        /// Returns TimeSpan's canonical text such as 1.02:52:54.7050000, not the signed form that
        /// ToString writes and FromString reads.
        /// </summary>
        public string Format()
        {
            return timeSpan.ToString();
        }

        /// <summary>
        /// Parses TimeSpan's canonical text, as produced by Format, not the sign-days-space form of
        /// ToString.
        /// </summary>
        public static bool TryParse(string value, out SelralinTimeSpan result)
        {
            // A null input throws instead of returning false as TimeSpan.TryParse would.
            if (value == null)
            {
                throw new ArgumentException("value parameter must be non-null");
            }
            // Zero builds a new instance on each call, so writing its field through the out
            // argument below changes no shared object.
            result = SelralinTimeSpan.Zero;
            // When parsing fails TimeSpan.TryParse leaves the field at zero, so result is a zero
            // interval, not null, whenever false is returned.
            return TimeSpan.TryParse(value, out result.timeSpan);
        }

        /// <summary>
        /// Goes through TimeSpan.FromDays, which throws OverflowException when the value is outside
        /// TimeSpan's range and ArgumentException for NaN; the other double-based factories below
        /// behave the same way for their units.
        /// </summary>
        public static SelralinTimeSpan FromDays(double value)
        {
            return new SelralinTimeSpan(TimeSpan.FromDays(value));
        }

        public static SelralinTimeSpan FromHours(double value)
        {
            return new SelralinTimeSpan(TimeSpan.FromHours(value));
        }

        public static SelralinTimeSpan FromMilliseconds(double value)
        {
            return new SelralinTimeSpan(TimeSpan.FromMilliseconds(value)); 
        }

        public static SelralinTimeSpan FromMinutes(double value)
        {
            return new SelralinTimeSpan(TimeSpan.FromMinutes(value));
        }

        public static SelralinTimeSpan FromSeconds(double value)
        {
            return new SelralinTimeSpan(TimeSpan.FromSeconds(value));
        }

        /// <summary>
        /// The tick count is stored exactly, with no conversion from a double.
        /// </summary>
        public static SelralinTimeSpan FromTicks(long value)
        {
            return new SelralinTimeSpan(TimeSpan.FromTicks(value));
        }
        // Serialization begins here ----------------------------------------------------------------------
       
        // To serialize days.hours:minutes:seconds.ticks    -ve values are preceded by '-'
        // On deserialization we use the .net TimeSpan constructor to convert that format to ticks because it deals with the funny padding issues
        // (e.g. .net does "1.2:52:54.7050000" and Talrelor sends me "1.052:52:54.7050000"
        // Format (new style)     ([-+])(days) (hours:)? (minutes:)? (seconds).(ticks) for days 1+, hours 01-23, minutes 01-59, seconds 00-59, ticks 0000000-9999999
        // Talrelor format (old style)  (-)days.hours:minutes:seconds.ticks
        public override string ToString()
        {
            // Default sign: TimeSpan.ToString writes '-' for negative values and no sign
            // otherwise, so zero and positive intervals always come out with '+'.
            string prefix = "+";
            // carve off any preceding +/-
            string wtsTicks = timeSpan.ToString();
            // Moves the sign into prefix so the remaining text starts with a digit and the index
            // searches below see only the magnitude.
            if (wtsTicks[0] == '-' || wtsTicks[0] == '+')
            {
                prefix = wtsTicks.Substring(0, 1);
                wtsTicks = wtsTicks.Substring(1);
            }
            // parse off days
            int idxDays = wtsTicks.IndexOf('.');
            // A '.' before the first ':' ends a day count, and a '.' after it starts the fraction;
            // in 1.02:52:54.7050000 the dot at index 1 precedes the colon at index 4, but in
            // 02:52:54.7050000 the only dot, at index 8, follows the colon at index 2.
            int idxHours = wtsTicks.IndexOf(':');
            // did we have .d.hh:mm:ss.ttt or hh:mm:ss.ttt
            if (idxDays == -1 || idxDays > idxHours)
            {
                // No day count in TimeSpan's text means less than one day, so an explicit 0 keeps
                // the day field always present.
                prefix += "0 ";
            }
            else
            {
                // The day count becomes its own space-separated field, and the text is cut down to
                // hh:mm:ss with any fraction for the check below.
                prefix += wtsTicks.Substring(0, idxDays) + " ";
                wtsTicks = wtsTicks.Substring(idxDays + 1);
            }
            // check did we have ticks or not
            idxDays = wtsTicks.IndexOf('.');
            // TimeSpan.ToString omits a zero fraction, so seven zeros are appended to keep the
            // field present; 90 minutes gives 01:30:00 and the final text +0 01:30:00.0000000.
            if (idxDays == -1)  // no ticks
            {
                prefix += wtsTicks + ".0000000";
            }
            else
            {
                // A nonzero fraction in TimeSpan's canonical text already has seven digits, so it
                // is copied as is.
                prefix += wtsTicks;
            }
            // Shape is sign, days, space, hh:mm:ss.fffffff; minus one day and two hours gives -1
            // 02:00:00.0000000.
            return prefix;
        }
        
       
        /// <summary>
        /// Inverse of ToString: accepts sign, days, space and hh:mm:ss.fraction and returns a new
        /// instance; every failure inside the try surfaces as ArgumentException.
        /// </summary>
        public static SelralinTimeSpan FromString(string sval)
        {
            // MinValue builds a fresh instance, so assigning its field below alters no shared
            // value; the initial value is always replaced or an exception is thrown.
            SelralinTimeSpan wts = SelralinTimeSpan.MinValue;
            if ( null == sval)
            {
                // Checked outside the try, so a null gets this message rather than the generic one
                // below.
                throw new ArgumentException("the sval parameter must be non-null");
            }
            try
            {
                // format (new style)     ([-+])(days) (hours:)? (minutes:)? (seconds).(ticks) 
                // (days +/- as sign, days 1+, hours 01-23, minutes 01-59, seconds 00-59, ticks 0000000-9999999
                // Talrelor format (old style)  (-)days.hours:minutes:seconds.ticks -ve time representation
                string sign = "";
                // The first character is always dropped as the sign slot, so input must begin with
                // '+' or '-'; only '-' makes the result negative.
                if (sval[0] == '-') sign = "-";
                sval = sval.Substring(1);
                // The space ends the day count and the last '.' starts the fraction; if either is
                // missing its index is -1, a Substring call throws, and the catch turns that into
                // ArgumentException.
                int idxSep = sval.IndexOf(' ');
                int idxDec = sval.LastIndexOf('.');
                string days = sval.Substring(0, idxSep);
                // Leading zeros are removed from the day count and 0 is restored when nothing is
                // left, so 007 becomes 7 and 000 becomes 0.
                days = days.TrimStart(new char[] { '0' });
                if (days.Length == 0) days = "0";
                // Taking idxDec-idxSep characters after the space keeps hh:mm:ss with its trailing
                // dot; for 1 02:52:54.7050000 (sign already removed) idxSep is 1 and idxDec is 10,
                // giving 02:52:54. and ticks 7050000.
                string hms = sval.Substring(idxSep+1, idxDec-idxSep);
                string ticks = sval.Substring(idxDec + 1);
                // A tick is 100 nanoseconds, so only seven fraction digits can be held; any
                // further digits are dropped, not rounded.
                if (ticks.Length > 7) ticks = ticks.Substring(0, 7);    // chop off sub 100 nanosec ticks

                // render back into .net canon representation and convert using .net canon representation of time spans
                string times = sign + days + "." + hms + ticks;
                // Parses the rebuilt canonical form, e.g. -1.02:00:00.0000000; TimeSpan.Parse
                // enforces the hour, minute and second ranges and TimeSpan's overall range.
                wts.timeSpan = TimeSpan.Parse(times);
            }
            catch (Exception)
            {
                // Index errors and Parse format or overflow errors all become this single
                // ArgumentException, and the caught exception is not kept as its inner exception.
                throw new ArgumentException("Invalid SelralinTimeSpan serialized value - bad timespan");
            }
            return wts;
        }

        #region IXmlSerializable Members

        /// <summary>
        /// Writes only the ToString text as element content; the serializer writes the enclosing
        /// element around it.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteString(this.ToString());
		}

        public void ReadXml(XmlReader reader)
        {
            // ReadString returns the element's text, which FromString must accept or an
            // ArgumentException leaves the reader inside the element.
            SelralinTimeSpan wts = SelralinTimeSpan.FromString(reader.ReadString());
            // Consumes the end tag so the reader is positioned past this element for whatever the
            // serializer reads next.
            reader.ReadEndElement();
            // The field is assigned only after parsing and the end tag both succeed, so a bad
            // value leaves this instance unchanged.
            this.timeSpan = wts.timeSpan;
        }

        public XmlSchema GetSchema()
        {
            // No schema is given; the serialized form is defined only by ToString and FromString.
            return null;
        }

        #endregion
	}
}
