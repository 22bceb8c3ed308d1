/*
 * Shows prerequisite summaries in a dialog and exposes flags derived from them. The constructor
 * copies the given results into an observable collection, which the list box binds to through
 * PrereqResults. Every flag is recomputed by scanning that collection on each read. A change to
 * the collection raises PropertyChanged for all five flags. OK closes with a true dialog result;
 * the Cancel button, marked IsCancel, closes with false.
 */
using System.Windows;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.IQ.Prereq
{
    /// <summary>
    /// Interaction logic for PrereqWindow.xaml
    /// </summary>
    public partial class PrereqWindow : Window, INotifyPropertyChanged
    {
        //name change needs to be reflected in generic.xaml.cs
        private readonly ObservableCollection<PrereqCheckSummary> prereqResults = new ObservableCollection<PrereqCheckSummary>();

        public event PropertyChangedEventHandler PropertyChanged;

        public PrereqWindow(IEnumerable<PrereqCheckSummary> results)
        {
            // pivot data into collection, 
            foreach (PrereqCheckSummary prereqData in results) prereqResults.Add(prereqData);
            InitializeComponent();
            prereqResults.CollectionChanged += new NotifyCollectionChangedEventHandler(prereqResults_CollectionChanged);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult can only be set when the window was opened with ShowDialog, which then
            // returns true.
            DialogResult = true;
            Close();
        }

        void prereqResults_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // These names must match the property names exactly, or bindings on the flags will not
            // refresh.
            PropertyChanged(this, new PropertyChangedEventArgs("IsErrorFree"));
            PropertyChanged(this, new PropertyChangedEventArgs("ContainsWarningsNoErrors"));
            PropertyChanged(this, new PropertyChangedEventArgs("ContainsErrors"));
            PropertyChanged(this, new PropertyChangedEventArgs("IsWarningsAndErrorFree"));
            PropertyChanged(this, new PropertyChangedEventArgs("IsNotWarningsAndErrorFree"));
        }
        ///<summary>
        /// Check if any errors are contained in the prereq results
        ///</summary>
        public bool ContainsErrors
        {
            get
            {
                // FirstOrDefault yields null when no Fail exists, so any failure makes this true.
                var result = prereqResults.FirstOrDefault(x => x.Result == PrereqCheckResult.Fail);
                return !(result == null);
            }
        }
        ///<summary>
        /// Check if any warnings but no errors are contained in the prereq results
        ///</summary>
        public bool ContainsWarningsNoErrors
        {
            get
            {
                // Errors take precedence: for Pass, Warn this is true, and for Warn, Fail it is
                // false.
                if (this.ContainsErrors) return false;

                var result = prereqResults.FirstOrDefault(x => x.Result == PrereqCheckResult.Warn);
                return !(result == null);
            }
        }
        ///<summary>
        /// Check if there are no errors
        ///</summary>
        public bool IsErrorFree
        {
            get { return !this.ContainsErrors; }
        }

        public bool IsWarningsAndErrorFree
        {
            get
            {
                // Also true for an empty collection, as IsErrorFree is.
                var result = prereqResults.FirstOrDefault(x => x.Result == PrereqCheckResult.Warn || x.Result == PrereqCheckResult.Fail);
                return result == null;
            }
        }

        public bool IsNotWarningsAndErrorFree
        {
            get { return !this.IsWarningsAndErrorFree; }
        }

        ///<summary>
        /// Collection of errors
        ///</summary>
        public ObservableCollection<PrereqCheckSummary> PrereqResults
        {
            get { return prereqResults; }
        }
    }
}
