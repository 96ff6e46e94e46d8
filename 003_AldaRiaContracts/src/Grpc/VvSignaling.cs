#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace AldaRia.Contracts.Grpc {

  #region Enums
  /// <summary>
  /// Zero is Prepaid, so an unset billing mode reads as prepaid, not free.
  /// </summary>
  public enum WireBillingMode {
    [pbr::OriginalName("BM_PREPAID")] BmPrepaid = 0,
    [pbr::OriginalName("BM_POSTPAID")] BmPostpaid = 1,
    [pbr::OriginalName("BM_FREE")] BmFree = 2,
  }

  /// <summary>
  /// Zero is Offline, so a station with no state reported reads as offline.
  /// </summary>
  public enum WireWorkstationState {
    [pbr::OriginalName("WS_OFFLINE")] WsOffline = 0,
    [pbr::OriginalName("WS_FREE")] WsFree = 1,
    [pbr::OriginalName("WS_IN_USE")] WsInUse = 2,
    [pbr::OriginalName("WS_LOCKED")] WsLocked = 3,
    [pbr::OriginalName("WS_MAINTENANCE")] WsMaintenance = 4,
    [pbr::OriginalName("WS_OUT_OF_ORDER")] WsOutOfOrder = 5,
  }

  #endregion

}

#endregion Designer generated code
