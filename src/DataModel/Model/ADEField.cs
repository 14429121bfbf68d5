/*
 * Designer column settings of a field; Clone copies Datentyp and RefTab but leaves Field unset.
 */
namespace GalmeZo.DataModel.Model
{
    public class ADEField
    {
        public string Datentyp { get; set; }
        public string RefTab { get; set; }
        public Field Field {  get; set; }
        public ADEField Clone()
        {
            return new ADEField() { Datentyp = Datentyp, RefTab = RefTab };
        }
    }
}
