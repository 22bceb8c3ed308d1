/*
 * Same members as ITraceable, but the two interfaces are unrelated, so implementing one does not
 * satisfy the other.
 */
namespace Talrelor.Lib
{
  using System;

  public interface ITraceable2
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
