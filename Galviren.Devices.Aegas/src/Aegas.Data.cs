/*
 * Represents one identifier-value field of a device message and serializes it to bytes in the
 * shared encoding, closing each field with the FS separator; ListData holds a set of these.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Tools;

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    internal class Data
    {
      private const byte FS = 0x3E; //➞ [FS] - oddelovač dat

      public String ID;
      public Object Value;

      public Data(string id, object val)
      {
        this.ID = id;
        this.Value = val;
      }

      public string ToString()
      {
        if (String.IsNullOrEmpty(this.ID))
        {
          return "";
        }
        return String.Format("ID: {0} Value: {1}", this.ID, this.Value);
      }

      /// <summary>
      /// A null ID yields null rather than bytes; an empty ID writes only the value and the
      /// separator.
      /// </summary>
      public List<byte> ToData()
      {
        if (this.ID == null)
        {
          return null;
        }

        List<byte> ret = new List<byte>();

        if (!String.IsNullOrEmpty(this.ID))
        {
          ret.AddRange(encoding.GetBytes(this.ID.ToString()));
        }

        if (this.Value != null)
        {
          var type = this.Value.GetType();
          if (type == typeof(Data))
          {
            // A nested Data is written in its readable "ID: x Value: y" form, not as its own byte
            // field.
            ret.AddRange(encoding.GetBytes((this.Value as Data).ToString()));
          }
          else if (type == typeof(bool))
          {
            ret.Add((bool)this.Value ? (byte)'1' : (byte)'0');
          }
          else if (type == typeof(decimal) || type == typeof(decimal?))
          {
            // Under a culture with comma decimals, 12,5 becomes "12.5", so the device sees a dot.
            ret.AddRange(encoding.GetBytes(this.Value.ToString().Replace(",", ".")));
          }
          else if (type == typeof(int[]))
          {
            // Each element becomes one raw byte rather than encoded digits.
            ret.AddRange((this.Value as int[]).Select(x => (byte)x));
          }
          else if (type == typeof(byte))
          {
            ret.Add((byte)this.Value);
          }
          else
          {
            ret.AddRange(encoding.GetBytes(this.Value.ToString()));
          }
        }
        // The separator is added even when Value is null, so an empty field still takes its place.
        ret.Add(FS);
        return ret;
      }
    }
  }
}
