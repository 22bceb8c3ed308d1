/*
 * Splits SQL*Plus text output into rows of trimmed column values that can be read by position or
 * by column name. SqlPlusResults turns each line into one SqlPlusResult, and every row shares the
 * column-name array the caller passed in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Talrelor.Deployment.Lib
{
    public class SqlPlusResults : IEnumerable<SqlPlusResult>
    {
        private readonly List<SqlPlusResult> _results;

        public SqlPlusResults(string results, string[] columnNames, char columnSep = SqlPlusUtils.PipeSeparator)
        {
            _results = new List<SqlPlusResult>();
            // Every line becomes a row, blank lines and any header lines included; nothing is
            // skipped or filtered.
            using (var rdr = new StringReader(results))
            {
                string line;
                while ((line = rdr.ReadLine()) != null)
                {
                    _results.Add(new SqlPlusResult(line, columnNames, columnSep));
                }
            }
        }

        public IEnumerator<SqlPlusResult> GetEnumerator()
        {
            return _results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SqlPlusResult
    {
        readonly string[] _columns;
        readonly string[] _values;

        public SqlPlusResult(string result, string[] columnNames, char columnSep = SqlPlusUtils.PipeSeparator)
        {
            // Values are split on the separator and trimmed, e.g. " 42 | abc " gives "42" and
            // "abc"; the number of values need not match columnNames.
            var cols = result.Split(columnSep);
            _values = cols.Select(c => c.Trim()).ToArray();
            _columns = columnNames;
        }

        public string this[int i]
        {
            get { return _values[i]; }
        }
        public string this[string columnName]
        {
            get
            {
                // Name lookup ignores case; an unknown name throws ArgumentOutOfRangeException,
                // and a name whose position lies past the values split from the line throws from
                // the array index.
                int index = Array.FindIndex(_columns, v => string.Equals(v, columnName, StringComparison.InvariantCultureIgnoreCase));
                if (index == -1)
                    throw new ArgumentOutOfRangeException("Column " + columnName + " not found in results");
                return _values[index];
            }
        }
    }
}
