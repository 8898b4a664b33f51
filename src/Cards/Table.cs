/*
 * Holds one table's number, card track string and Guid, set in the constructor and changeable
 * afterwards.
 */
using System;

namespace LormeDor.iiko.Front.Tariffing.Cards
{
  public class Table
  {
    public Table(int number, string cardTrack, Guid tableGuid)
    {
      this.Number = number;
      this.CardTrack = cardTrack;
      this.TableGuid = tableGuid;
    }

    public int Number { get; set; }

    public string CardTrack { get; set; }

    public Guid TableGuid { get; set; }
  }
}
