/*
 * Abstract base that records who created and last changed an entity, when, and its modification
 * version. The fields start as minimum dates, empty GUIDs and version 0, and the navigator
 * constructor then overwrites whichever of them the XML supplies. The DataMember names match the
 * child element names that LoadTraceableFields reads. Equals compares all five values against any
 * ITraceable2, with times cut to whole milliseconds.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using System.Xml.XPath;

namespace Talrelor.Lib {
    /// <summary>
    /// Implements <see cref="ITraceable"/> interface.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "urn:www.talrelor.com/Core")]
    public abstract class Traceable : ITraceable {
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
        /// Constructor method for the <see cref="Traceable"/> class.
        /// </summary>
        protected Traceable() {
            // These defaults stand for "not set" and remain for any element the XML leaves out
            // when the navigator constructor is used.
            this.createdDttm = SelralinDateTime.MinValue;
            this.creatorID = Guid.Empty;
            this.modifiedDttm = SelralinDateTime.MinValue;
            this.modifierID = Guid.Empty;
            this.modVersion = 0;
        }

        /// <summary>
        /// Constructor method for the <see cref="Traceable"/> class.
        /// </summary>
        /// <param name="nav">The <see cref="XPathNavigator"/> object that contains object definition.</param>
        protected Traceable(XPathNavigator nav): this() {
            // Runs after this(), so the loaded values override the defaults.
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
            // Accepts any ITraceable2, not only a Traceable, and returns false for null or any
            // other type.
            ITraceable2 that = obj as ITraceable2;
            if (that == null)
                return false;
            
            // Ticks are divided down to whole milliseconds so sub-millisecond differences are
            // ignored. For example, 12,345,678 and 12,349,999 ticks both give 1,234 and compare
            // equal.
            long thisTime = this.createdDttm.Ticks / TimeSpan.TicksPerMillisecond;
            long thatTime = that.CreatedDttm.Ticks / TimeSpan.TicksPerMillisecond;
            if (thisTime != thatTime)
                return false;
            if (!this.creatorID.Equals(that.CreatorID))
                return false;
            // The modification time is truncated to milliseconds the same way.
            thisTime = this.modifiedDttm.Ticks / TimeSpan.TicksPerMillisecond;
            thatTime = that.ModifiedDttm.Ticks / TimeSpan.TicksPerMillisecond;
            if (thisTime != thatTime)
                return false;
            if (!this.modifierID.Equals(that.ModifierID))
                return false;
            // All five values must match, and the first difference ends the check.
            if (!this.modVersion.Equals(that.ModVersion))
                return false;
            return true;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for the current Object.</returns>
        public override int GetHashCode() {            
            unchecked {
                int hash = (this.createdDttm.Ticks / TimeSpan.TicksPerMillisecond).GetHashCode();
                hash = hash * 31 + this.creatorID.GetHashCode();
                hash = hash * 31 + (this.modifiedDttm.Ticks / TimeSpan.TicksPerMillisecond).GetHashCode();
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
            // Each child is searched in the navigator's current namespace. After a read,
            // MoveToParent returns to the starting element so the next lookup starts from the same
            // node. A missing child leaves the current value as it was.
            if (nav.MoveToChild("createdDttm", nav.NamespaceURI)) {
                this.createdDttm = SelralinDateTime.FromString(nav.Value);
                nav.MoveToParent();
            }
            if (nav.MoveToChild("creatorID", nav.NamespaceURI)) {
                // The Guid constructor throws FormatException for text that is not a GUID.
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
                // ValueAsInt throws if the element text is not an integer.
                this.modVersion = nav.ValueAsInt;
                nav.MoveToParent();
            }
        }

        /// <summary>
        /// Looks up a column by name and returns DBNull.Value when the record has no such column,
        /// whether the reader reports that with IndexOutOfRangeException or with ArgumentException.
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
