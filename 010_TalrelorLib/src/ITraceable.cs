/*
 * Contract for records holding creation and modification times, creator and modifier IDs and a
 * version number, all read-write.
 */
namespace Talrelor.Lib
{
  using System;

  public interface ITraceable
  {
    SelralinDateTime CreatedDttm
    {
      get;
      set;
    }

    Guid CreatorID
    {
      get;
      set;
    }

    SelralinDateTime ModifiedDttm
    {
      get;
      set;
    }

    Guid ModifierID
    {
      get;
      set;
    }

    int ModVersion
    {
      get;
      set;
    }
  }
}
