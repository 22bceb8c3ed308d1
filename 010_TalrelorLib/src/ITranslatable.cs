/*
 * Contract for objects offering one parameterless Translate call that returns nothing.
 */
namespace Talrelor.Lib
{
  public interface ITranslatable
  {
    void Translate();
  }
}
