using System;
using System.Collections.Specialized;

namespace Talrelor.Lib.Logging
{
    /// <summary>
    /// An extension to the standard string dictionary class, makes it serializable!!
    /// </summary>
    [Serializable]
    public class PropertyDictionary
        : StringDictionary 
    {

    }
}
