#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace AldaRia.Contracts.Grpc {

  #region Enums
  /// <summary>
  /// Zero is the unset default. Real actions run from 1 to 12 with no gaps.
  /// </summary>
  public enum MaintenanceAction {
    [pbr::OriginalName("MAINT_ACTION_UNSPECIFIED")] MaintActionUnspecified = 0,
    [pbr::OriginalName("MAINT_HELLO")] MaintHello = 1,
    [pbr::OriginalName("MAINT_REPORT")] MaintReport = 2,
    [pbr::OriginalName("MAINT_LOGS")] MaintLogs = 3,
    [pbr::OriginalName("MAINT_MONITOR_START")] MaintMonitorStart = 4,
    [pbr::OriginalName("MAINT_MONITOR_STOP")] MaintMonitorStop = 5,
    [pbr::OriginalName("MAINT_OFFER_UPDATE")] MaintOfferUpdate = 6,
    [pbr::OriginalName("MAINT_INSTALL_UPDATE")] MaintInstallUpdate = 7,
    [pbr::OriginalName("MAINT_RESTART")] MaintRestart = 8,
    [pbr::OriginalName("MAINT_DISCARD_UPDATE")] MaintDiscardUpdate = 9,
    [pbr::OriginalName("MAINT_TEST_PATTERN")] MaintTestPattern = 10,
    [pbr::OriginalName("MAINT_RUN_COMMAND")] MaintRunCommand = 11,
    /// <summary>
    /// Member order does not matter, but the numbers go on the wire, so a new action takes the next
    /// free value.
    /// </summary>
    [pbr::OriginalName("MAINT_CHECK_UPDATE")] MaintCheckUpdate = 12,
  }

  /// <summary>
  /// Zero means unset, so a message with no kind is neither a request, a result, a blob nor a
  /// status.
  /// </summary>
  public enum MaintenanceKind {
    [pbr::OriginalName("MAINT_KIND_UNSPECIFIED")] MaintKindUnspecified = 0,
    [pbr::OriginalName("MAINT_REQUEST")] MaintRequest = 1,
    [pbr::OriginalName("MAINT_RESULT")] MaintResult = 2,
    [pbr::OriginalName("MAINT_BLOB_GET")] MaintBlobGet = 3,
    [pbr::OriginalName("MAINT_BLOB_DATA")] MaintBlobData = 4,
    [pbr::OriginalName("MAINT_STATUS")] MaintStatus = 5,
    [pbr::OriginalName("MAINT_PROGRESS")] MaintProgress = 6,
  }

  #endregion

}

#endregion Designer generated code
