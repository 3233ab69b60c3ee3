/*
 * Builds display text for report fields: it recognizes made-up keys (the print date, a page label
 * and numbered counter, estate, address and consumption-point keys), assembles each from the
 * underlying numbered fields, and passes any other key to the base map. Results depend on call
 * order, because lastAddressName, lastEstate and printDateNextTime carry over from one lookup to
 * the next. A repeated address name or estate is returned as empty, and the "Datum:" label appears
 * only once after each new address. Contains reports a made-up key as present when the field it is
 * built from exists.
 */
using System;
using System.Text.RegularExpressions;

namespace Lantaria.Pod.PreProcessor.Norravik
{
	class NorravikE4JobDataMap: JobDataMap
	{
		/// <summary>
		/// Estate text returned most recently; an identical estate that follows it is blanked
		/// unless the address changed.
		/// </summary>
		private String lastEstate;
		private string lastAddressName;
		/// <summary>
		/// True at construction and after each new address name; the first Datum_n lookup after
		/// that uses it up.
		/// </summary>
		private bool printDateNextTime=true;

		public NorravikE4JobDataMap(): base()
		{
			lastEstate = "";
			lastAddressName="";
		}
		
		/// <summary>
		/// Each key is matched either by its exact name or by a regex over the whole key. Its parts
		/// are then looked up under the same numeric suffix. key2 is only handed on to the base
		/// map.
		/// </summary>
		public override string GetValue(string key1, string key2)
		{
			lock(new object())
			{
				if (key1 == "print_date")
				{
					// Fixed year-month-day pattern with dashes, whatever the current culture.
					return System.DateTime.Now.ToString("yyyy-MM-dd");
				}
				else if (key1 == "Page")
				{
					return "Sida " + GetValue("PageNumber_1");
				}
				else if (Regex.Match(key1, "^CounterID_(\\d+)$").Success)
				{
					// Example: "CounterID_12" gives the suffix "12", and the result is the
					// SysNumber_12 value, a colon, and the CounterType_12 value.
					String counterIdNumber  = key1.Substring("CounterID_".Length);
					return GetValue("SysNumber_"+counterIdNumber) + ":" + GetValue("CounterType_"+counterIdNumber);
				}
				else if (Regex.Match(key1, "^Datum_(\\d+)$").Success)
				{
					// Only the first Datum_n after a new address returns the label; later ones
					// return "" until an AddressName_n lookup finds a different name.
					if (printDateNextTime)
					{
						printDateNextTime = false;
						return "Datum:";
					}
					else
						return "";
				}
				else if (Regex.Match(key1, "^AddressName_(\\d+)$").Success)
				{
					String addressName = GetValue(key1);
					// Consecutive rows for the same address show the name once; a change of name
					// also re-arms the date label.
					if (addressName == lastAddressName)
						return "";
					else
					{
						lastAddressName = addressName;
						printDateNextTime = true;
						return addressName;
					}
				}
				else if (Regex.Match(key1, "^LastReading_(\\d+)$").Success)
				{
					String reading = "";
					String lastreading = GetValue(key1);
					// Keeps at most two digits after the comma: "123,4567" gives "123,45", "123"
					// stays "123", and "1,23,4" gives "1,23".
					String[] parts = lastreading.Split(',');
					reading += parts[0];
					if (parts.Length > 1)
					{
						reading += ","+parts[1].Substring(0, Math.Min(parts[1].Length, 2));
					}
					return reading;
				}
				else if (Regex.Match(key1, "^Estate_(\\d+)$").Success)
				{
					String estateIdNumber  = key1.Substring("Estate_".Length);
					string estate = GetValue("EstateName_"+estateIdNumber) + GetValue("EstateComment1_"+estateIdNumber);
					// This branch fires only when this row's address differs from the most
					// recently returned address name. So the result depends on whether
					// AddressName_n was looked up before Estate_n.
					if (base.Contains("AddressName_"+estateIdNumber) && GetValue("AddressName_"+estateIdNumber) != lastAddressName)
					{
						lastEstate = estate;
						return estate;
					}
					else if (estate == lastEstate)
					{
						return "";
					}
					else
					{
						lastEstate = estate;
						return estate;
					}
				}
				else if (Regex.Match(key1, "^counter_(\\d+)$").Success)
				{
					String counterIdNumber  = key1.Substring("counter_".Length);
					// Result shape: "order: name number comment".
					return GetValue("CounterGroupOrder_"+counterIdNumber) + ": " + GetValue("CounterName_"+counterIdNumber) + " " + GetValue("CounterNumber_"+counterIdNumber) + " " + GetValue("CounterComment_"+counterIdNumber);
				}
				else if (Regex.Match(key1, "^ConsumptionPoint_(\\d+)$").Success)
				{
					String pointIdNumber  = key1.Substring("ConsumptionPoint_".Length);
					// Result shape: "type(unit) name/number".
					return GetValue("ConsumptionPointTypeName_"+pointIdNumber) + "(" + GetValue("ConsumptionPointTypeUnitName_"+pointIdNumber) + ") " +
						GetValue("ConsumptionPointName_"+pointIdNumber) + "/" + GetValue("ConsumptionPointNumber_"+pointIdNumber);
				}
				return base.GetValue(key1, key2);
			}
		}

		/// <summary>
		/// print_date and Datum_n always count as present; each other made-up key exists exactly
		/// when its first source field exists in the base map.
		/// </summary>
		public override bool Contains(string key)
		{
			if (key == "print_date")
				return true;
			else if (key == "Page")
				return base.Contains("PageNumber_1");
			else if (Regex.Match(key, "^Datum_(\\d+)$").Success)
				return true;
			else if (Regex.Match(key, "^CounterID_(\\d+)$").Success)
			{
				String counterIdNumber  = key.Substring("CounterID_".Length);
				return base.Contains("SysNumber_"+counterIdNumber);
			}
			else if (Regex.Match(key, "^Estate_(\\d+)$").Success)
			{
				String estateIdNumber  = key.Substring("Estate_".Length);
				return base.Contains("EstateName_"+estateIdNumber);
			}
			else if (Regex.Match(key, "^counter_(\\d+)$").Success)
			{
				String counterIdNumber  = key.Substring("counter_".Length);
				return base.Contains("CounterGroupOrder_"+counterIdNumber);
			}
			else if (Regex.Match(key, "^ConsumptionPoint_(\\d+)$").Success)
			{
				String pointIdNumber  = key.Substring("ConsumptionPoint_".Length);
				return base.Contains("ConsumptionPointTypeName_"+pointIdNumber);
			}
			return base.Contains(key);
		}
	}
}
