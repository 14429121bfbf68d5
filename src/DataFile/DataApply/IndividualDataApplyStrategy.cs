/*
 * Applies a container's data to the database through the container's own update methods, taking
 * one of two paths chosen by the isStandardData flag.
 */
using GalmeZo.Common;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Database;
using GalmeZo.DataFile.MetaData;
using GalmeZo.DataFile.Model;

namespace GalmeZo.DataFile.DataApply
{
    public class IndividualDataApplyStrategy : IDataApplyStrategy
    {
        public void ApplyData(Container container, Command command, SqlDataProvider provider, IOutput output, bool isStandardData)
        {
            // For standard data the flag is set first, then the comparison runs, then the changes
            // are applied, and the method returns early.
            if (isStandardData)
            {
                container.SetUpdateCrtUpdTrue();
                container.CompareStandardData(command, provider);
                container.ApplyStandardChangesToDatabase(provider);
                return;
            }
            container.UpdateDatabase(command, provider);
        }
    }
}
