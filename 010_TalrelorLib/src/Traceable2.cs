/*
 * Abstract base for entities that keep creation and change audit data: creator and modifier IDs,
 * both times and a version counter. The parameterless constructor sets "not set" defaults, and the
 * navigator constructor overlays the values found as child elements. The DataMember names match
 * the element names that LoadTraceableFields looks for. Equality checks the five audit values
 * against any ITraceable2, comparing times only to the millisecond.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using System.Xml.XPath;

namespace Talrelor.Lib {
    /// <summary>
    /// Implements <see cref="ITraceable2"/> interface.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "urn:www.talrelor.com/Core")]
    public abstract class Traceable2 : ITraceable2 {
        /// <summary>
        /// Represents the date and time when the entity was created.
        /// </summary>
        protected SelralinDateTime createdDttm;
        /// <summary>
        /// Represents the ID for the creator of the entity.
        /// </summary>
        protected Guid creatorID;
        /// <summary>
        /// Represents the date and time when the entity was last modified.
        /// </summary>
        protected SelralinDateTime modifiedDttm;
        /// <summary>
        /// Represents the ID for the modifier of the entity.
        /// </summary>
        protected Guid modifierID;
        /// <summary>
        /// Represents the modification version of the entity.
        /// This value will be increased one for each changes in a data row. 
        /// </summary>
        protected int modVersion;

        /// <summary>
        /// Constructor method for the <see cref="Traceable2"/> class.
        /// </summary>
        protected Traceable2() {
            // Minimum dates, empty GUIDs and version 0 survive for every element the navigator
            // does not contain.
            this.createdDttm = SelralinDateTime.MinValue;
            this.creatorID = Guid.Empty;
            this.modifiedDttm = SelralinDateTime.MinValue;
            this.modifierID = Guid.Empty;
            this.modVersion = 0;
        }

        /// <summary>
        /// Constructor method for the <see cref="Traceable2"/> class.
        /// </summary>
        /// <param name="nav">The <see cref="XPathNavigator"/> object that contains object definition.</param>
        protected Traceable2(XPathNavigator nav) : this() {
            // this() runs first, so values read here replace the defaults.
            this.LoadTraceableFields(nav);
        }

        /// <summary>
        /// Gets/Sets a value that represents the date and time when the entity was created.
        /// </summary>
        [DataMember(Name = "createdDttm")]
        public SelralinDateTime CreatedDttm {
            get { return createdDttm; }
            set { createdDttm = value; }
        }

        /// <summary>
        /// Gets/Sets a value that represents the ID for the creator of the entity.
        /// </summary>
        [DataMember(Name = "creatorID")]
        public Guid CreatorID {
            get { return creatorID; }
            set { creatorID = value; }
        }

        /// <summary>
        /// Gets/Sets a value that represents the for the date and time when the entity was last modified.
        /// </summary>
        [DataMember(Name = "modifiedDttm")]
        public SelralinDateTime ModifiedDttm {
            get { return modifiedDttm; }
            set { modifiedDttm = value; }
        }

        /// <summary>
        /// Gets/Sets a value that represents the ID for the modifier of the entity.
        /// </summary>        
        [DataMember(Name = "modifierID")]
        public Guid ModifierID {
            get { return modifierID; }
            set { modifierID = value; }
        }

        /// <summary>
        /// Gets/Sets a value that represents the modification version of the entity.
        /// This value will be increased one for each changes in a data row. 
        /// </summary>
        [DataMember(Name = "modVersion")]
        public int ModVersion {
            get { return modVersion; }
            set { modVersion = value; }
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The System.Object to compare with the current System.Object.</param>
        /// <returns>true if the specified System.Object is equal to the current System.Object; otherwise, false.</returns>
        public override bool Equals(object obj) {
            // A null or an object that is not an ITraceable2 returns false at once.
            ITraceable2 that = obj as ITraceable2;
            if (that == null)
                return false;

            // Integer division by ticks per millisecond drops sub-millisecond detail. For example,
            // 50,000,001 and 50,009,999 ticks both become 5,000 and count as the same time.
            long thisTime = this.createdDttm.Ticks / TimeSpan.TicksPerMillisecond;
            long thatTime = that.CreatedDttm.Ticks / TimeSpan.TicksPerMillisecond;
            if (thisTime != thatTime)
                return false;
            if (!this.creatorID.Equals(that.CreatorID))
                return false;
            // The modification time uses the same millisecond truncation.
            thisTime = this.modifiedDttm.Ticks / TimeSpan.TicksPerMillisecond;
            thatTime = that.ModifiedDttm.Ticks / TimeSpan.TicksPerMillisecond;
            if (thisTime != thatTime)
                return false;
            if (!this.modifierID.Equals(that.ModifierID))
                return false;
            // The version must match exactly; only when all five values agree does the method
            // return true.
            if (!this.modVersion.Equals(that.ModVersion))
                return false;
            return true;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for the current Object.</returns>
        public override int GetHashCode() {
            long created = this.createdDttm.Ticks / TimeSpan.TicksPerMillisecond;
            long modified = this.modifiedDttm.Ticks / TimeSpan.TicksPerMillisecond;
            unchecked {
                int hash = created.GetHashCode();
                hash = hash * 31 + this.creatorID.GetHashCode();
                hash = hash * 31 + modified.GetHashCode();
                hash = hash * 31 + this.modifierID.GetHashCode();
                hash = hash * 31 + this.modVersion;
                return hash;
            }
        }

        /// <summary>
        /// Load the traceable fields for the object.
        /// </summary>
        /// <param name="nav">The <see cref="XPathNavigator"/>, which contains the object defintion.</param>
        public void LoadTraceableFields(XPathNavigator nav) {
            // Lookups use the navigator's own namespace. Each successful move is undone with
            // MoveToParent so that every following child is searched from the same element.
            // Children that are absent leave the fields unchanged.
            if (nav.MoveToChild("createdDttm", nav.NamespaceURI)) {
                this.createdDttm = SelralinDateTime.FromString(nav.Value);
                nav.MoveToParent();
            }
            if (nav.MoveToChild("creatorID", nav.NamespaceURI)) {
                // Text that is not a GUID makes the Guid constructor throw FormatException.
                this.creatorID = new Guid(nav.Value);
                nav.MoveToParent();
            }
            if (nav.MoveToChild("modifiedDttm", nav.NamespaceURI)) {
                this.modifiedDttm = SelralinDateTime.FromString(nav.Value);
                nav.MoveToParent();
            }
            if (nav.MoveToChild("modifierID", nav.NamespaceURI)) {
                this.modifierID = new Guid(nav.Value);
                nav.MoveToParent();
            }
            if (nav.MoveToChild("modVersion", nav.NamespaceURI)) {
                // Throws if the element text cannot be read as an integer.
                this.modVersion = nav.ValueAsInt;
                nav.MoveToParent();
            }
        }

        /// <summary>
        /// Indexes the record by column name. A missing column yields DBNull.Value whether the
        /// reader signals it with IndexOutOfRangeException or with ArgumentException.
        /// </summary>
        private object PeekColumn(IDataRecord record, string name) {
            try {
                return record[name];
            }
            catch (IndexOutOfRangeException) {
                return DBNull.Value;
            }
            catch (ArgumentException) {
                return DBNull.Value;
            }
        }
    }
}
