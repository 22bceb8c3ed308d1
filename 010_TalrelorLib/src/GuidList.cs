#region Using directives

using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Runtime.Serialization;

#endregion

namespace Talrelor.Lib
{
	/// <summary>
	/// List of guids
	/// </summary>
	[CollectionDataContract(Name = "guidList", Namespace = "urn:www.talrelor.com/Core", ItemName = "guid")]
	public class GuidList : List<Guid>
	{
		/// <summary>
		/// returns an enumerator, which allowes to iterate over list elements.
		/// </summary>
		public new Enumerator GetEnumerator()
		{
			return (base.GetEnumerator());
		}

	}
}
