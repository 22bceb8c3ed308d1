/*
 * Keeps a List<T> in the order set by a SortableComparer and reports every change to data-bound
 * controls through ListChanged. Add places each item at its binary-search position, so the list
 * must already be in comparer order when Add runs. Insert, InsertRange, AddRange and AddNew put
 * items where asked or at the end, and Sort or ApplySort puts them back in order. The comparer
 * reads each item's sort keys by reflection, using the field names, order and member binding set
 * through the list's properties. AddNew and CancelNew share pendingIndex so a grid can drop a row
 * it started but never finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Talrelor.Lib
{
    /// <summary>
    /// T needs a parameterless constructor because AddNew builds fresh items for a grid.
    /// </summary>
    [Serializable]
    public class SortableList<T> : List<T>, IBindingList, ICancelAddNew, ICloneable, IRaiseItemChangedEvents
        where T : new() {
        /// <summary>
        /// Index of the row made by AddNew that CancelNew may still remove; -1 means there is none.
        /// </summary>
        int pendingIndex;
        /// <summary>
        /// Set to true only in Initialize, so Add takes the sorted insertion path.
        /// </summary>
        bool isSorted;
        SortableOrder sortOrder;
        /// <summary>
        /// Holds the sort fields, order and binding; the list's sort properties read and write
        /// through to it.
        /// </summary>
        SortableComparer<T> comparer;

        public SortableList(): base() {
            Initialize();
        }

        public SortableList(int capacity) : base(capacity) {
            Initialize();
        }

        public SortableList(IEnumerable<T> collection) : base(collection) {
            Initialize();
        }

        /// <summary>
        /// Capacity is reserved for the whole collection, then each element goes through Add, so
        /// the result comes out sorted and each item is subscribed to. An element that is not a T
        /// throws InvalidCastException in the foreach.
        /// </summary>
        public SortableList(ICollection collection): base(collection.Count) {
            // Must run before the loop, because Add needs the comparer.
            Initialize();
            foreach (T item in collection) {
                Add(item);
            }
        }

        /// <summary>
        /// Every constructor calls this. It clears pendingIndex and makes a comparer with no sort
        /// fields, ascending order and default binding.
        /// </summary>
        private void Initialize() {
            this.pendingIndex = -1;
            this.isSorted = true;
            this.sortOrder = SortableOrder.Ascending;
            this.comparer = new SortableComparer<T>(this);
        }

        public SortableBinding PreferredBinding {
            get { return comparer.PreferredBinding; }
            set { comparer.PreferredBinding = value; }
        }

        public string SortField {
            // Returns only the first of several fields, or null when none are set; the setter
            // replaces the whole set with one field.
            get { return (comparer.SortFields.Length == 0) ? null : comparer.SortFields[0]; }
            set { comparer.SortFields = new string[] { value }; }
        }

        public string[] SortFields {
            get { return comparer.SortFields; }
            set { comparer.SortFields = value; }
        }

        public SortableOrder SortOrder {
            get { return comparer.SortOrder; }
            set { comparer.SortOrder = value; }
        }

        #region IBindingList Members

        bool IBindingList.AllowEdit {
            get { return true; }
        }

        bool IBindingList.AllowNew {
            get { return true; }
        }

        bool IBindingList.AllowRemove {
            get { return true; }
        }

        bool IBindingList.IsSorted {
            get { return isSorted; }
        }

        ListSortDirection IBindingList.SortDirection {
            get {
                if (comparer.SortOrder == SortableOrder.Ascending)
                    return ListSortDirection.Ascending;
                else
                    return ListSortDirection.Descending;
            }
        }

        /// <summary>
        /// Sort state is kept as field names in the comparer, so no descriptor is reported.
        /// </summary>
        PropertyDescriptor IBindingList.SortProperty {
            get { return null; }
        }

        bool IBindingList.SupportsChangeNotification {
            get { return true; }
        }

        bool IBindingList.SupportsSearching {
            get { return true; }
        }

        bool IBindingList.SupportsSorting {
            get { return true; }
        }

        bool IRaiseItemChangedEvents.RaisesItemChangedEvents {
            get {
                return true;
            }
        }

        /// <summary>
        /// Finds the slot with BinarySearch over the comparer. Example with ints and no sort
        /// fields: for [1, 3, 5], adding 4 gives -3, whose complement 2 is the insertion point, so
        /// the list becomes [1, 3, 4, 5]. A key that already exists returns the index of a match,
        /// and the new item goes in front of it. This method and AddNew are the only places that
        /// hook an item's PropertyChanged.
        /// </summary>
        public new void Add(T item) {
            int idx;
            if (isSorted == true) {
                idx = this.BinarySearch(item, comparer);
                if (idx < 0) {
                    idx = ~idx;
                    base.Insert(idx, item);
                }
                else {
                    base.Insert(idx, item);
                }
            }
            else {
                base.Add(item);
                idx = this.Count - 1;
            }

            if (item is INotifyPropertyChanged) {
                ((INotifyPropertyChanged) item).PropertyChanged += DoPropertyChanged;
            }

            // The event carries the index where the item landed, so a grid can show the row in
            // place.
            if (ListChanged != null)
                ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemAdded, idx));
        }

        /// <summary>
        /// The sender's position is not looked up, so one property change raises ItemChanged for
        /// every index; in a list of 50 items that is 50 events.
        /// </summary>
        void DoPropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (ListChanged != null) {
                for (int i = 0; i < Count; i++)
                    ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemChanged, i));
            }            
        }

        /// <summary>
        /// Items are appended unsorted and not subscribed to, and a single Reset tells bound
        /// controls to reload.
        /// </summary>
        public new void AddRange(IEnumerable<T> collection) {
            base.AddRange(collection);
            if (ListChanged != null)
                ListChanged(this, new ListChangedEventArgs(ListChangedType.Reset, 0));
        }

        public new void Clear() {
            foreach (T item in this) {
                if (item is INotifyPropertyChanged)
                    ((INotifyPropertyChanged) item).PropertyChanged -= DoPropertyChanged;
            }
            base.Clear();
            if (ListChanged != null)
                ListChanged(this, new ListChangedEventArgs(ListChangedType.Reset, 0));
        }

        /// <summary>
        /// Rebuilds through Add into a new list whose comparer starts with no sort fields and
        /// default order and binding. The clone is therefore ordered by the items' own IComparable,
        /// not by this list's sort settings.
        /// </summary>
        public virtual object Clone() {
            SortableList<T> clone = new SortableList<T>(this.Count);
            foreach (T item in this) {
                clone.Add(item);
            }
            return clone;
        }

        public new List<T>.Enumerator GetEnumerator() {
            return base.GetEnumerator();
        }

        /// <summary>
        /// Puts the item at the given index without regard to sort order.
        /// </summary>
        public new void Insert(int index, T item){
            base.Insert(index, item);
            if (ListChanged != null)
                ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemAdded, index));
        }

        public new void InsertRange(int index, IEnumerable<T> collection) {
            base.InsertRange(index, collection);
            if (ListChanged != null)
                ListChanged(this, new ListChangedEventArgs(ListChangedType.Reset, 0));
        }

        /// <summary>
        /// The index is taken before removal so the ItemDeleted event names the slot the item held.
        /// An item not in the list returns false and raises no event.
        /// </summary>
        public new bool Remove(T item) {
            int index = this.IndexOf(item);
            if (index >= 0) {
                if (base.Remove(item)) {
                    if (item is INotifyPropertyChanged)
                        ((INotifyPropertyChanged) item).PropertyChanged -= DoPropertyChanged;
                    if (ListChanged != null)
                        ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
                    return true;
                }
            }
            return false;
        }

        public new void RemoveAt(int index) {
            if (this[index] is INotifyPropertyChanged)
                ((INotifyPropertyChanged) this[index]).PropertyChanged -= DoPropertyChanged;
            base.RemoveAt(index);
            if (ListChanged != null)
                ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
        }

        public new void RemoveRange(int index, int count) {
            base.RemoveRange(index, count);
            if (ListChanged != null)
                ListChanged(this, new ListChangedEventArgs(ListChangedType.Reset, 0));
        }

        /// <summary>
        /// Reorders in place with the comparer and raises no ListChanged, so the caller must
        /// refresh any bound control.
        /// </summary>
        public new void Sort() {
            base.Sort(this.comparer);
        }

        void IBindingList.AddIndex(PropertyDescriptor descriptor) {
        }

        /// <summary>
        /// Appends at the end, not at the sorted position, and records the index in pendingIndex so
        /// CancelNew can take the row back if the grid abandons it.
        /// </summary>
        object IBindingList.AddNew() {
            T item = new T();
            base.Add(item);
            if (item is INotifyPropertyChanged) {
                ((INotifyPropertyChanged) item).PropertyChanged += DoPropertyChanged;
            }
            if (ListChanged != null)
                ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemAdded, this.Count - 1));
            pendingIndex = this.Count - 1;
            return item;
        }

        /// <summary>
        /// Uses only the descriptor's name, which replaces any multi-field sort with that single
        /// field before the list is sorted in place.
        /// </summary>
        void IBindingList.ApplySort(PropertyDescriptor descriptor, ListSortDirection direction) {
            if (direction == ListSortDirection.Ascending)
                this.comparer.SortOrder = SortableOrder.Ascending;
            else
                this.comparer.SortOrder = SortableOrder.Descending;
            this.SortField = descriptor.Name;
            base.Sort(this.comparer);
            if (ListChanged != null)
                ListChanged(this, new ListChangedEventArgs(ListChangedType.Reset, 0));
        }

        /// <summary>
        /// Scans in order and returns the first index whose property value Equals the key, or -1
        /// when none matches.
        /// </summary>
        int IBindingList.Find(PropertyDescriptor descriptor, object key) {
            int idx = -1;
            int i = 0; 
            foreach (T obj in this) {
                object value = descriptor.GetValue(obj);
                if (object.Equals(value, key)) {
                    idx = i;
                    break;
                }
                i++;
            }
            return idx;
        }

        void IBindingList.RemoveIndex(PropertyDescriptor descriptor) {
        }

        void IBindingList.RemoveSort() {
        }

        public event ListChangedEventHandler ListChanged;

        #endregion

        #region ICancelAddNew Members

        /// <summary>
        /// Removes the row only when it is the one AddNew made and is still pending; RemoveAt
        /// raises ItemDeleted for it.
        /// </summary>
        void ICancelAddNew.CancelNew(int itemIndex) {
            if (this.Count > 0 && pendingIndex == itemIndex) {
                this.RemoveAt(itemIndex);
                pendingIndex = -1;
            }
        }

        void ICancelAddNew.EndNew(int index) {

        }

        #endregion

    }

    /// <summary>
    /// Compares items by the values of named members read through reflection, field by field, with
    /// later fields breaking ties.
    /// </summary>
    [Serializable]
    internal class SortableComparer<T> : IComparer<T> {
        ICollection collection;
        string[] sortFields;
        SortableOrder sortOrder;
        /// <summary>
        /// Default makes GetValue try several member kinds in turn; any other value forces a single
        /// lookup with exactly these flags.
        /// </summary>
        System.Reflection.BindingFlags preferredBinding;

        public SortableComparer(ICollection collection) {
            this.collection = collection;
            this.sortFields = new string[0];
            this.sortOrder = SortableOrder.Ascending;
            this.preferredBinding = System.Reflection.BindingFlags.Default;
        }

        /// <summary>
        /// Maps the flags back to the enum. NonPublic is tested before GetField so that a
        /// private-field binding is not reported as a public field.
        /// </summary>
        public SortableBinding PreferredBinding {
            get {
                if (preferredBinding == System.Reflection.BindingFlags.Default) {
                    return SortableBinding.Default;
                }
                else if ((preferredBinding & 
                    System.Reflection.BindingFlags.NonPublic) == System.Reflection.BindingFlags.NonPublic) {
                    return SortableBinding.PrivateField;
                }
                else if ((preferredBinding &
                    System.Reflection.BindingFlags.GetField) == System.Reflection.BindingFlags.GetField) {
                    return SortableBinding.PublicField;
                }
                else {
                    return SortableBinding.PublicProperty;
                }
            }
            set {
                switch (value) {
                    case SortableBinding.PublicProperty:
                        this.preferredBinding = System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.GetProperty;
                        break;
                    case SortableBinding.PublicField:
                        this.preferredBinding = System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.GetField;
                        break;
                    case SortableBinding.PrivateField:
                        this.preferredBinding = System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.GetField;
                        break;
                    default:
                        this.preferredBinding = System.Reflection.BindingFlags.Default;
                        break;
                }
            }
        }

        public string[] SortFields {
            get { return this.sortFields; }
            set { this.sortFields = value; }
        }

        public SortableOrder SortOrder {
            get { return this.sortOrder; }
            set { this.sortOrder = value; }
        } 

        /// <summary>
        /// Starts at the first sort field.
        /// </summary>
        public int Compare(T x, T y) {            
            return this.Compare(x, y, 0);
        }

        /// <summary>
        /// With no sort fields the items compare themselves, and the result is -1 if either one is
        /// not IComparable. Otherwise a null value ranks below a non-null one, two nulls are equal,
        /// and an equal pair moves on to the next field. Example with fields Name then Age: "Ann"
        /// against "Ann" gives 0, so Age 30 against 25 decides with 1 in ascending order. The last
        /// line flips the sign for descending order.
        /// </summary>
        int Compare(T x, T y, int fieldIndex) {
            if (this.collection == null)
                return -1;
            if (this.sortFields.Length == 0) {
                if ((x is IComparable) == false)
                    return -1;
                if ((y is IComparable) == false)
                    return -1;
                return ((IComparable) x).CompareTo((IComparable) y);
            }
            IComparable xValue = GetValue(x, this.sortFields[fieldIndex]);
            IComparable yValue = GetValue(y, this.sortFields[fieldIndex]);
            if (xValue == null) {
                return (yValue == null) ? 0 : -1;
            }
            if (yValue == null)
                return 1;
            int result = xValue.CompareTo(yValue);
            if (result == 0) {
                if (++fieldIndex < this.sortFields.Length) {
                    return this.Compare(x, y, fieldIndex);
                }
            }
            return (this.sortOrder == SortableOrder.Ascending) ? result : result * -1;
        }

        /// <summary>
        /// An explicit binding makes one InvokeMember call and turns any failure, including a
        /// failed cast, into MissingMemberException. The default path tries a non-public instance
        /// field, then a public instance property, then a public instance field, and throws
        /// MissingMemberException only when all three are missing. On that path a value that is not
        /// IComparable throws InvalidCastException from the cast.
        /// </summary>
        IComparable GetValue(T o, string fieldName) {
            System.Type t = o.GetType();
            IComparable value = null;

            if (this.preferredBinding != System.Reflection.BindingFlags.Default) {
                if ((this.preferredBinding &
                    System.Reflection.BindingFlags.GetField) == 0 &&
                    (this.preferredBinding &
                    System.Reflection.BindingFlags.GetProperty) == 0) {
                    // Reached only when the flags name neither a field get nor a property get.
                    throw new ArgumentException("Sortable<>.PreferredBinding");
                }
                try {
                    value = (IComparable) t.InvokeMember(fieldName, this.preferredBinding, null, o, null);
                }
                catch {
                    throw new System.MissingMemberException(fieldName);
                }
                return value;
            }

            try {
                value = (IComparable) t.InvokeMember(fieldName,
                System.Reflection.BindingFlags.GetField |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance,
                null, o, null);
            }
            catch (System.MissingFieldException) {
                try {
                    value = (IComparable) t.InvokeMember(fieldName,
                    System.Reflection.BindingFlags.GetProperty |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance,
                    null, o, null);

                }
                catch (System.MissingMethodException) {
                    try {
                        value = (IComparable) t.InvokeMember(fieldName,
                        System.Reflection.BindingFlags.GetField |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.Instance,
                        null, o, null);
                    }
                    catch (System.MissingFieldException) {
                        throw new System.MissingMemberException(fieldName);
                    }
                }
            }
            return value;
        }
    }
}
