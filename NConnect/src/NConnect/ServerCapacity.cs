/*
 * Ranks server capacities in ascending order, from Micro as 1 to Extra as 5.
 */
namespace NConnect
{
  public enum ServerCapacity
  {
    Micro = 1,

    Small = 2,

    Normal = 3,

    Large = 4,

    Extra = 5,
  }
}
