namespace FENROTOR.AcDbMgd
{
    /// <summary>
    /// Sync direction between drawing and DB.
    /// </summary>
    public enum SyncDirection
    {
        /// <summary>No sync.</summary>
        None = 0,
        /// <summary>Push from DWG to DB.</summary>
        DWGtoDB = 1,
        /// <summary>Pull from DB to DWG.</summary>
        DBtoDWG = 2,
        /// <summary>Two-way sync.</summary>
        TwoWay = 3
    }
}
