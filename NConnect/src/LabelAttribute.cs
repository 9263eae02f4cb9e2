/*
 * Declares an attribute that takes a label string, which its empty constructor does not keep.
 */
using System;

internal class LabelAttribute : Attribute
{
  public LabelAttribute(string label)
  {
  }
}
