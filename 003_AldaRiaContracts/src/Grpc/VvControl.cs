#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace AldaRia.Contracts.Grpc {

  #region Enums
  /// <summary>
  /// Values are protobuf wire numbers. 18 and 19 are absent, so keep the gaps and never reuse a
  /// number.
  /// </summary>
  public enum CommandType {
    /// <summary>
    /// CmdNone is zero, the proto3 default, so an unset command reads as none.
    /// </summary>
    [pbr::OriginalName("CMD_NONE")] CmdNone = 0,
    [pbr::OriginalName("CMD_LOCK")] CmdLock = 1,
    [pbr::OriginalName("CMD_UNLOCK")] CmdUnlock = 2,
    [pbr::OriginalName("CMD_MESSAGE")] CmdMessage = 3,
    [pbr::OriginalName("CMD_LOGOFF")] CmdLogoff = 4,
    [pbr::OriginalName("CMD_RESTART")] CmdRestart = 5,
    [pbr::OriginalName("CMD_SHUTDOWN")] CmdShutdown = 6,
    [pbr::OriginalName("CMD_WAKE")] CmdWake = 7,
    [pbr::OriginalName("CMD_SYNC")] CmdSync = 8,
    [pbr::OriginalName("CMD_STREAM_START")] CmdStreamStart = 9,
    [pbr::OriginalName("CMD_STREAM_STOP")] CmdStreamStop = 10,
    [pbr::OriginalName("CMD_INPUT")] CmdInput = 11,
    [pbr::OriginalName("CMD_CLIPBOARD")] CmdClipboard = 12,
    [pbr::OriginalName("CMD_SET_BACKGROUND")] CmdSetBackground = 13,
    [pbr::OriginalName("CMD_CHAT")] CmdChat = 14,
    [pbr::OriginalName("CMD_CHAT_TYPING")] CmdChatTyping = 15,
    [pbr::OriginalName("CMD_FREEZE")] CmdFreeze = 16,
    [pbr::OriginalName("CMD_E2E_OPEN")] CmdE2EOpen = 17,
    [pbr::OriginalName("CMD_PULL_LOG")] CmdPullLog = 20,
    [pbr::OriginalName("CMD_TUNNEL_CONN")] CmdTunnelConn = 21,
    [pbr::OriginalName("CMD_MANAGE")] CmdManage = 22,
  }

  /// <summary>
  /// Unspecified is zero, so a file message with no operation set matches none of the real
  /// operations.
  /// </summary>
  public enum FileOp {
    [pbr::OriginalName("FILE_OP_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("FILE_LIST")] FileList = 1,
    [pbr::OriginalName("FILE_LIST_REPLY")] FileListReply = 2,
    [pbr::OriginalName("FILE_GET_CHUNK")] FileGetChunk = 3,
    [pbr::OriginalName("FILE_DATA")] FileData = 4,
    [pbr::OriginalName("FILE_PUT_OPEN")] FilePutOpen = 5,
    [pbr::OriginalName("FILE_PUT_READY")] FilePutReady = 6,
    [pbr::OriginalName("FILE_PUT_DONE")] FilePutDone = 7,
    [pbr::OriginalName("FILE_CANCEL")] FileCancel = 8,
    [pbr::OriginalName("FILE_ERROR")] FileError = 9,
    [pbr::OriginalName("FILE_ZIP_OPEN")] FileZipOpen = 10,
    [pbr::OriginalName("FILE_ZIP_READY")] FileZipReady = 11,
    [pbr::OriginalName("FILE_PROGRESS")] FileProgress = 12,
    [pbr::OriginalName("FILE_SEARCH")] FileSearch = 13,
    [pbr::OriginalName("FILE_SEARCH_REPLY")] FileSearchReply = 14,
  }

  public enum ManageKind {
    [pbr::OriginalName("MANAGE_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("MANAGE_REQUEST")] ManageRequest = 1,
    [pbr::OriginalName("MANAGE_RESULT")] ManageResult = 2,
  }

  /// <summary>
  /// Unlike the other enums here, zero is ChatText, so an unset kind reads as a text message.
  /// </summary>
  public enum SessionChatKind {
    [pbr::OriginalName("CHAT_TEXT")] ChatText = 0,
    [pbr::OriginalName("CHAT_TYPING")] ChatTyping = 1,
    [pbr::OriginalName("CHAT_ACK")] ChatAck = 2,
    [pbr::OriginalName("CHAT_IMAGE")] ChatImage = 3,
    [pbr::OriginalName("CHAT_FILE")] ChatFile = 4,
    [pbr::OriginalName("CHAT_SYSTEM")] ChatSystem = 5,
  }

  /// <summary>
  /// Zero is Unspecified, so an unset kind matches no tunnel step.
  /// </summary>
  public enum TunnelKind {
    [pbr::OriginalName("TUNNEL_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("TUNNEL_OPEN")] TunnelOpen = 1,
    [pbr::OriginalName("TUNNEL_OK")] TunnelOk = 2,
    [pbr::OriginalName("TUNNEL_DATA")] TunnelData = 3,
    [pbr::OriginalName("TUNNEL_ACK")] TunnelAck = 4,
    [pbr::OriginalName("TUNNEL_CLOSE")] TunnelClose = 5,
    [pbr::OriginalName("TUNNEL_ERROR")] TunnelError = 6,
    [pbr::OriginalName("TUNNEL_LISTEN")] TunnelListen = 7,
    [pbr::OriginalName("TUNNEL_UNLISTEN")] TunnelUnlisten = 8,
  }

  /// <summary>
  /// Unspecified is zero, so a message without a protocol reads as neither HTTPS nor TCP.
  /// </summary>
  public enum TunnelProtocol {
    [pbr::OriginalName("TUNNEL_PROTOCOL_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("TUNNEL_PROTOCOL_HTTPS")] Https = 1,
    [pbr::OriginalName("TUNNEL_PROTOCOL_TCP")] Tcp = 2,
  }

  #endregion

}

#endregion Designer generated code
