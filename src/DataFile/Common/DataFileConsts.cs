using System;

namespace GalmeZo.DataFile.Common
{
  /// <summary>
  /// Provides common constants for history maintenance creation
  /// </summary>
  public class DataFileConsts
  {
    /// <summary>
    /// Deletion Date to be used for all non historical records
    /// </summary>
    public static readonly DateTime DELDAT = new DateTime(9999, 12, 31);

    /// <summary>
    /// MAXDAT as comperable string format
    /// </summary>
    public const string MAXDAT_STRING = "99991231";

    /// <summary>
    /// Default user written to the creation and update user columns.
    /// </summary>
    public const string CRT_UPD_USER = "CORP\\deploy";

    public const string CRTDAT_COLUMN = "CrtDat";
    public const string CRTUSR_COLUMN = "CrtUsr";
    public const string UPDDAT_COLUMN = "UpdDat";
    public const string UPDUSR_COLUMN = "UpdUsr";
    public const string DELDAT_COLUMN = "DelDat";
  }
}
