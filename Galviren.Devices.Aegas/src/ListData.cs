/*
 * Keeps message fields as Data entries looked up by ID, reads them back as typed values, and turns
 * payment responses into status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tools;
using Galviren.Devices.Aegas.Properties;
using Tools.Text;

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    internal class ListData : List<Data>
    {
      /// <summary>
      /// Overwrites the first field with the same ID instead of adding another, so IDs stay unique
      /// while fields are added only here.
      /// </summary>
      public void AddData(string id, object val)
      {
        var dat = this.Where(e => e.ID == id).FirstOrDefault();
        if (dat == null)
        {
          this.Add(new Data(id, val));
        }
        else
        {
          dat.Value = val;
        }
      }

      /// <summary>
      /// A missing ID gives "" for string, false for bool, 0 for int and decimal, and a space for
      /// char. Bool is true only for the exact text "true", and the string, bool and char branches
      /// expect Value to hold a string.
      /// </summary>
      public T GetDataValue<T>(string id)
      {
        var dat = this.Where(e => e.ID == id).FirstOrDefault();
        if (typeof(T) == typeof(string))
        {

          if (!String.IsNullOrEmpty((string)dat?.Value))
          {
            return (T)dat?.Value;
          }
          else return (T)(object)"";
        }
        else if (typeof(T) == typeof(bool))   
        {

          return (T)(object)(!String.IsNullOrEmpty((string)dat?.Value) && dat.Value.Equals("true"));
        }
        else if (typeof(T) == typeof(int))
        {

          return (T)(object)(dat?.Value.ToInt(0) ?? 0);
        }
        else if (typeof(T) == typeof(decimal))
        {

          return (T)(object)(dat?.Value.ToDecimal(0) ?? 0);
        }
        else if (typeof(T) == typeof(char))
        {
          if (!String.IsNullOrEmpty((string)dat?.Value))
          {
            return (T)(object)Char.Parse((string)dat?.Value);
          }
          return (T)(object)' ';

        }
        else return (T)dat?.Value;
      }


      public Data GetData(string id)
      {
        var dat = this.Where(e => e.ID == id).FirstOrDefault();
        return dat;
      }

      /// <summary>
      /// Shows the TextZ field, or "" when it is absent.
      /// </summary>
      public override string ToString()
      {
        return this.GetDataValue<string>("TextZ");
      }

      //pre odpoved platobneho modulu a terminalu zo vstupnych dat

      internal string GetStatusText()
      {
        // A missing TR also reads as 0, so it yields the approved text, filled with the A field.
        int statusCode = this.GetDataValue<int>("TR");
        if (statusCode == 0)
        {
          return string.Format(PegasResources.PayTeyaApproved, this.GetDataValue<string>("A"));
        }
        return PegasResources.PayTeyaDecline;
      }

      internal string GetStatusReasonText()
      {
        return this.GetDataValue<string>("TM");
      }
    }
  }
}
