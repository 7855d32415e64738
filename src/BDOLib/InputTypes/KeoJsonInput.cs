/*
 * Carries the request body for KEO operations: client credentials, an Action with SearchTxt and
 * site ids, and lists of cards to create, edit, delete or verify, plus accepted entries to add or
 * delete. Masses arrive as text and become numbers through the two computed properties, which
 * parse with the invariant culture. EditKeo reuses every NewKeo field and its mass conversion,
 * adding KeoId to name the card being changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BDOLib.InputTypes
{
    public class KeoJsonInput
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public List<NewKeo> NewKeo { get; set; }
        public MiejsceDzialalnosciClass MiejsceDzialalnosci { get; set; }
        public string Action { get; set; }
        public string SearchTxt { get; set; }
        public string EupId { get; set; }
        public List<string> DeleteKeo { get; set; }
        public List<EditKeo> EditKeo { get; set; }
        public List<KeoVerifyItem> KeoVerify { get; set; }
        public List<AddEntryPrzyjeteItem> AddEntryPrzyjete { get; set; }
        public List<string> DeleteKeoEntryPrzyjete { get; set; }
    }

    public class MiejsceDzialalnosciClass
    {
        public string EupId { get; set; }
    }

    public class NewKeo
    {
        public string TmpId { get; set; }
        public int IdKodOdpadu { get; set; }
        public bool WytwarzanieOdpadow { get; set; }
        public bool ZbieranieOdpadow { get; set; }
        public bool Odzysk { get; set; }
        public bool Unieszkodliwianie { get; set; }
        public string MasaOdpadow { get; set; }

        /// <summary>
        /// The comma is turned into a dot before parsing with the invariant culture, so "12.5" and
        /// "12,5" both give 12.5 whatever the machine's culture. Text that does not parse yields 0,
        /// and a null MasaOdpadow throws.
        /// </summary>
        public double MasaOdpadowValue
        {
            get
            {
                double retVal = 0;
                Double.TryParse(MasaOdpadow.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out retVal);
                return retVal;
            }
        }
    }

    public class EditKeo : NewKeo
    {
        public string KeoId { get; set; }
    }

    public class KeoVerifyItem
    {
        public int Rok { get; set; }
        public string KeoNumer { get; set; }
        public string KodOdpadu { get; set; }
    }

    public class AddEntryPrzyjeteItem
    {
        public string Id { get; set; }
        public string KeoId { get; set; }
        public string KpoId { get; set; }
        public string PrzyjetaMasa { get; set; }
        public string DataPrzyjecia { get; set; }

        /// <summary>
        /// Unlike MasaOdpadowValue, the comma is not replaced: under the invariant culture it
        /// counts as a group separator, so "1,5" reads as 15. Null text throws, and so does text
        /// that does not parse. The result is rounded to four places, so "2.34567" gives 2.3457.
        /// </summary>
        public decimal PrzyjetaMasaValue
        {
            get
            {
                return Math.Round(decimal.Parse(PrzyjetaMasa, CultureInfo.InvariantCulture), 4);
            }
        }
    }
}
