/*
 * Lists the KPO file kinds the library tells apart: new, update, delete, plus unknown.
 */
namespace BDOLib.Lib
{
    internal enum BdoFileType
    {
        newKpo,
        updateKpo,
        deleteKpo,
        unknown
    }
}
