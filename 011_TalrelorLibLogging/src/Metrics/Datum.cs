/*
 * Holds one named value of a single kind for a Metric. Each typed constructor stores the value in
 * its matching ValueAs property and records the kind in DataType. Metric.AddDatum(Datum) reads
 * DataType to choose which of the four values to copy, so only the property that matches DataType
 * carries meaning.
 */
namespace Talrelor.Lib.Logging.Metrics
{
	/// <summary>Some arbitrary data (name+value pair) attached to a <see cref="Metric" />.</summary>
	public class Datum
    {
        /// <summary>
        /// Sets only the name: DataType keeps its enum default, and every ValueAs property keeps
        /// its type default, such as null for ValueAsString.
        /// </summary>
        public Datum(string name)
        {
            Name = name;
        }
        
		public Datum(string name, System.DateTime datetime)
        {
            Name = name;
            ValueAsDateTime = datetime;
            DataType = MetricDateType.DateTime;
        }

		public Datum(string name, double d)
        {
            Name = name;
            ValueAsDouble = d;
            DataType = MetricDateType.Double;
        }

		/// <summary>
		/// An integer literal such as 3 binds here rather than to the double overload, so it is
		/// tagged Int.
		/// </summary>
		public Datum(string name, int i)
        {
            Name = name;
            ValueAsInteger = i;
            DataType = MetricDateType.Int;
        }

		public Datum(string name, string s)
        {
            Name = name;
            ValueAsString = s;
            DataType = MetricDateType.String;
        }
        
        /// <summary>
        /// Gets or sets the data type of this <see cref="Datum"/>.
        /// </summary>
        /// <value>The data type.</value>
        internal MetricDateType DataType { get; private set; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the <code>DateTime</code>value.
        /// </summary>
        /// <value>The <code>DateTime</code>value.</value>
        public System.DateTime ValueAsDateTime { get; private set; }

        /// <summary>
        /// Gets the <code>Double</code>value.
        /// </summary>
        /// <value>The <code>Double</code>value.</value>
        public double ValueAsDouble { get; private set; }

        /// <summary>
        /// Gets the <code>Integer</code>value.
        /// </summary>
        /// <value>The <code>Integer</code>value.</value>
        public int ValueAsInteger { get; private set; }

        /// <summary>
        /// Gets the <code>String</code>value.
        /// </summary>
        /// <value>The <code>String</code>value.</value>
        public string ValueAsString { get; private set; }
    }
}
