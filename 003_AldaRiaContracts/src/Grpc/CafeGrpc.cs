#pragma warning disable 0414, 1591
#region Designer generated code

using grpc = global::Grpc.Core;

namespace AldaRia.Contracts.Grpc {
  /// <summary>AGENT ⇄ BACKEND.</summary>
  public static partial class AgentService
  {
    /// <summary>
    /// This is the first field in the class, so its initializer runs before those of the
    /// descriptors below. If it were moved after them, they would read it while it is still null.
    /// With this value, the Register descriptor's full path is "/cafe.AgentService/Register". A
    /// server that does not register this exact service name answers such calls with
    /// StatusCode.Unimplemented.
    /// </summary>
    static readonly string __ServiceName = "cafe.AgentService";

    /// <summary>
    /// The SuppressMessage attribute only silences an analyzer diagnostic about the name and has no
    /// effect on calls. In Unary mode, one RegisterRequest goes in and one RegisterReply comes
    /// back. The generic types require the request marshaller first and the reply marshaller
    /// second, so swapping them fails to compile.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'Register' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.RegisterRequest, global::AldaRia.Contracts.Grpc.RegisterReply> __Method_Register = new grpc::Method<global::AldaRia.Contracts.Grpc.RegisterRequest, global::AldaRia.Contracts.Grpc.RegisterReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "Register",
        __Marshaller_cafe_RegisterRequest,
        __Marshaller_cafe_RegisterReply);

    /// <summary>
    /// This descriptor is unary with its own request and reply types, at path
    /// "/cafe.AgentService/GetChallenge". A descriptor carries no ordering between methods, so
    /// nothing here makes it run before or after Register.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'GetChallenge' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.GetChallengeRequest, global::AldaRia.Contracts.Grpc.GetChallengeReply> __Method_GetChallenge = new grpc::Method<global::AldaRia.Contracts.Grpc.GetChallengeRequest, global::AldaRia.Contracts.Grpc.GetChallengeReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetChallenge",
        __Marshaller_cafe_GetChallengeRequest,
        __Marshaller_cafe_GetChallengeReply);

    /// <summary>
    /// This is unary, with HeartbeatRequest in and HeartbeatReply out. It is separate from the
    /// command stream below, so each heartbeat is its own short call.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'Heartbeat' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.HeartbeatRequest, global::AldaRia.Contracts.Grpc.HeartbeatReply> __Method_Heartbeat = new grpc::Method<global::AldaRia.Contracts.Grpc.HeartbeatRequest, global::AldaRia.Contracts.Grpc.HeartbeatReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "Heartbeat",
        __Marshaller_cafe_HeartbeatRequest,
        __Marshaller_cafe_HeartbeatReply);

    /// <summary>
    /// ServerStreaming: one CommandStreamRequest opens the call. The backend may then write any
    /// number of WorkstationCommand messages until it completes the stream or the call is
    /// cancelled. This is the only AgentService method whose results flow from the backend as a
    /// stream of commands.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'OpenCommandStream' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.CommandStreamRequest, global::AldaRia.Contracts.Grpc.WorkstationCommand> __Method_OpenCommandStream = new grpc::Method<global::AldaRia.Contracts.Grpc.CommandStreamRequest, global::AldaRia.Contracts.Grpc.WorkstationCommand>(
        grpc::MethodType.ServerStreaming,
        __ServiceName,
        "OpenCommandStream",
        __Marshaller_cafe_CommandStreamRequest,
        __Marshaller_cafe_WorkstationCommand);

    /// <summary>
    /// This is unary, with MemberLoginRequest in and MemberLoginReply out. Like the other
    /// descriptors here, it fixes only the message types and the routing name.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'MemberLogin' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.MemberLoginRequest, global::AldaRia.Contracts.Grpc.MemberLoginReply> __Method_MemberLogin = new grpc::Method<global::AldaRia.Contracts.Grpc.MemberLoginRequest, global::AldaRia.Contracts.Grpc.MemberLoginReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "MemberLogin",
        __Marshaller_cafe_MemberLoginRequest,
        __Marshaller_cafe_MemberLoginReply);

    /// <summary>
    /// EndSession and Disconnect use the same request type (WorkstationIdRequest) and the same
    /// reply type (AgentAck). Only the method name string tells them apart on the wire. Renaming
    /// either string would send the call to whatever handler serves the new name.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'EndSession' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.WorkstationIdRequest, global::AldaRia.Contracts.Grpc.AgentAck> __Method_EndSession = new grpc::Method<global::AldaRia.Contracts.Grpc.WorkstationIdRequest, global::AldaRia.Contracts.Grpc.AgentAck>(
        grpc::MethodType.Unary,
        __ServiceName,
        "EndSession",
        __Marshaller_cafe_WorkstationIdRequest,
        __Marshaller_cafe_AgentAck);

    /// <summary>
    /// This method has the same marshallers as EndSession above, and its path is
    /// "/cafe.AgentService/Disconnect".
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'Disconnect' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.WorkstationIdRequest, global::AldaRia.Contracts.Grpc.AgentAck> __Method_Disconnect = new grpc::Method<global::AldaRia.Contracts.Grpc.WorkstationIdRequest, global::AldaRia.Contracts.Grpc.AgentAck>(
        grpc::MethodType.Unary,
        __ServiceName,
        "Disconnect",
        __Marshaller_cafe_WorkstationIdRequest,
        __Marshaller_cafe_AgentAck);

    /// <summary>
    /// This is unary, with ThumbnailRequest in and AgentAck out. The agent pushes the thumbnail
    /// here. OperatorService.GetThumbnail reads one back with a different request type and reply
    /// type.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'ReportThumbnail' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.ThumbnailRequest, global::AldaRia.Contracts.Grpc.AgentAck> __Method_ReportThumbnail = new grpc::Method<global::AldaRia.Contracts.Grpc.ThumbnailRequest, global::AldaRia.Contracts.Grpc.AgentAck>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ReportThumbnail",
        __Marshaller_cafe_ThumbnailRequest,
        __Marshaller_cafe_AgentAck);

    /// <summary>
    /// ClientStreaming: the agent writes any number of ScreenFrame messages on one call. The
    /// backend answers with a single AgentAck, which ends the call. Each frame is serialized
    /// separately by the ScreenFrame marshaller.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'StreamScreen' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.ScreenFrame, global::AldaRia.Contracts.Grpc.AgentAck> __Method_StreamScreen = new grpc::Method<global::AldaRia.Contracts.Grpc.ScreenFrame, global::AldaRia.Contracts.Grpc.AgentAck>(
        grpc::MethodType.ClientStreaming,
        __ServiceName,
        "StreamScreen",
        __Marshaller_cafe_ScreenFrame,
        __Marshaller_cafe_AgentAck);

    /// <summary>
    /// This is unary, one ClipboardReport per call, and it reuses the shared AgentAck reply
    /// marshaller like most agent-to-backend reports.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'ReportClipboard' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.ClipboardReport, global::AldaRia.Contracts.Grpc.AgentAck> __Method_ReportClipboard = new grpc::Method<global::AldaRia.Contracts.Grpc.ClipboardReport, global::AldaRia.Contracts.Grpc.AgentAck>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ReportClipboard",
        __Marshaller_cafe_ClipboardReport,
        __Marshaller_cafe_AgentAck);

    /// <summary>
    /// This is unary, with BackgroundRequest in and BackgroundReply out, at path
    /// "/cafe.AgentService/GetBackground".
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'GetBackground' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.BackgroundRequest, global::AldaRia.Contracts.Grpc.BackgroundReply> __Method_GetBackground = new grpc::Method<global::AldaRia.Contracts.Grpc.BackgroundRequest, global::AldaRia.Contracts.Grpc.BackgroundReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetBackground",
        __Marshaller_cafe_BackgroundRequest,
        __Marshaller_cafe_BackgroundReply);

    /// <summary>
    /// This is unary, one ChatMessage per call, acknowledged with AgentAck.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'SendChat' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.ChatMessage, global::AldaRia.Contracts.Grpc.AgentAck> __Method_SendChat = new grpc::Method<global::AldaRia.Contracts.Grpc.ChatMessage, global::AldaRia.Contracts.Grpc.AgentAck>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendChat",
        __Marshaller_cafe_ChatMessage,
        __Marshaller_cafe_AgentAck);

    /// <summary>
    /// This method reuses WorkstationIdRequest as its request, so the same request marshaller
    /// serves GetMenu, EndSession and Disconnect. The reply type, MenuReply, is unique to this
    /// method.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'GetMenu' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.WorkstationIdRequest, global::AldaRia.Contracts.Grpc.MenuReply> __Method_GetMenu = new grpc::Method<global::AldaRia.Contracts.Grpc.WorkstationIdRequest, global::AldaRia.Contracts.Grpc.MenuReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetMenu",
        __Marshaller_cafe_WorkstationIdRequest,
        __Marshaller_cafe_MenuReply);

    /// <summary>
    /// This is unary, with SubmitOrderRequest in and AgentAck out. The reply is the generic
    /// acknowledgement type, not an order-specific message.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'SubmitOrder' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.SubmitOrderRequest, global::AldaRia.Contracts.Grpc.AgentAck> __Method_SubmitOrder = new grpc::Method<global::AldaRia.Contracts.Grpc.SubmitOrderRequest, global::AldaRia.Contracts.Grpc.AgentAck>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SubmitOrder",
        __Marshaller_cafe_SubmitOrderRequest,
        __Marshaller_cafe_AgentAck);

    /// <summary>
    /// ClientStreaming: the agent sends DiagnosticChunk messages and receives a single AgentAck.
    /// DiagnosticChunk is also the reply type of OperatorService.DownloadDiagnostic, so the two
    /// services share one chunk format. A change to that message affects both directions.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'ReportDiagnostic' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.DiagnosticChunk, global::AldaRia.Contracts.Grpc.AgentAck> __Method_ReportDiagnostic = new grpc::Method<global::AldaRia.Contracts.Grpc.DiagnosticChunk, global::AldaRia.Contracts.Grpc.AgentAck>(
        grpc::MethodType.ClientStreaming,
        __ServiceName,
        "ReportDiagnostic",
        __Marshaller_cafe_DiagnosticChunk,
        __Marshaller_cafe_AgentAck);

    /// <summary>
    /// This is unary, with UpdateCheckRequest in and UpdateOffer out. It pairs with DownloadUpdate,
    /// which streams the content instead.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'CheckUpdate' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.UpdateCheckRequest, global::AldaRia.Contracts.Grpc.UpdateOffer> __Method_CheckUpdate = new grpc::Method<global::AldaRia.Contracts.Grpc.UpdateCheckRequest, global::AldaRia.Contracts.Grpc.UpdateOffer>(
        grpc::MethodType.Unary,
        __ServiceName,
        "CheckUpdate",
        __Marshaller_cafe_UpdateCheckRequest,
        __Marshaller_cafe_UpdateOffer);

    /// <summary>
    /// ServerStreaming: one UpdateChunkRequest in, then any number of UpdateChunk replies until the
    /// backend completes the stream.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'DownloadUpdate' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.UpdateChunkRequest, global::AldaRia.Contracts.Grpc.UpdateChunk> __Method_DownloadUpdate = new grpc::Method<global::AldaRia.Contracts.Grpc.UpdateChunkRequest, global::AldaRia.Contracts.Grpc.UpdateChunk>(
        grpc::MethodType.ServerStreaming,
        __ServiceName,
        "DownloadUpdate",
        __Marshaller_cafe_UpdateChunkRequest,
        __Marshaller_cafe_UpdateChunk);

    /// <summary>
    /// This is unary, with AllocateTunnelRequest in and AllocateTunnelReply out. It is the first of
    /// four tunnel descriptors that share the service name.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'AllocateTunnel' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.AllocateTunnelRequest, global::AldaRia.Contracts.Grpc.AllocateTunnelReply> __Method_AllocateTunnel = new grpc::Method<global::AldaRia.Contracts.Grpc.AllocateTunnelRequest, global::AldaRia.Contracts.Grpc.AllocateTunnelReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "AllocateTunnel",
        __Marshaller_cafe_AllocateTunnelRequest,
        __Marshaller_cafe_AllocateTunnelReply);

    /// <summary>
    /// This is unary, with ReleaseTunnelRequest in and AgentAck out. The generic acknowledgement is
    /// its only reply.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'ReleaseTunnel' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.ReleaseTunnelRequest, global::AldaRia.Contracts.Grpc.AgentAck> __Method_ReleaseTunnel = new grpc::Method<global::AldaRia.Contracts.Grpc.ReleaseTunnelRequest, global::AldaRia.Contracts.Grpc.AgentAck>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ReleaseTunnel",
        __Marshaller_cafe_ReleaseTunnelRequest,
        __Marshaller_cafe_AgentAck);

    /// <summary>
    /// This is unary, with ListTunnelsRequest in and ListTunnelsReply out, at path
    /// "/cafe.AgentService/ListTunnels".
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'ListTunnels' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.ListTunnelsRequest, global::AldaRia.Contracts.Grpc.ListTunnelsReply> __Method_ListTunnels = new grpc::Method<global::AldaRia.Contracts.Grpc.ListTunnelsRequest, global::AldaRia.Contracts.Grpc.ListTunnelsReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListTunnels",
        __Marshaller_cafe_ListTunnelsRequest,
        __Marshaller_cafe_ListTunnelsReply);

    /// <summary>
    /// DuplexStreaming: both directions carry TunnelChunk, so one marshaller instance serializes
    /// requests and responses alike. The two streams are independent, and either side may write
    /// while the other is still sending.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'OpenTunnelConn' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.TunnelChunk, global::AldaRia.Contracts.Grpc.TunnelChunk> __Method_OpenTunnelConn = new grpc::Method<global::AldaRia.Contracts.Grpc.TunnelChunk, global::AldaRia.Contracts.Grpc.TunnelChunk>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "OpenTunnelConn",
        __Marshaller_cafe_TunnelChunk,
        __Marshaller_cafe_TunnelChunk);

    /// <summary>
    /// This is unary, with ManageDeskResult in and AgentAck out. Its request type differs from
    /// OperatorService.ManageDesk's ManageEnvelope and ManageDeskReply.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'PostManageResult' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.ManageDeskResult, global::AldaRia.Contracts.Grpc.AgentAck> __Method_PostManageResult = new grpc::Method<global::AldaRia.Contracts.Grpc.ManageDeskResult, global::AldaRia.Contracts.Grpc.AgentAck>(
        grpc::MethodType.Unary,
        __ServiceName,
        "PostManageResult",
        __Marshaller_cafe_ManageDeskResult,
        __Marshaller_cafe_AgentAck);

    /// <summary>
    /// DuplexStreaming with AgentE2eMessage in both directions, at path
    /// "/cafe.AgentService/OpenE2eChannel". This is one of two duplex methods in this service.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'OpenE2eChannel' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.AgentE2eMessage, global::AldaRia.Contracts.Grpc.AgentE2eMessage> __Method_OpenE2eChannel = new grpc::Method<global::AldaRia.Contracts.Grpc.AgentE2eMessage, global::AldaRia.Contracts.Grpc.AgentE2eMessage>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "OpenE2eChannel",
        __Marshaller_cafe_AgentE2eMessage,
        __Marshaller_cafe_AgentE2eMessage);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      // Index 0 ties this class to the first service in CafeReflection's file descriptor. The
      // index is evaluated on each get. If the services were listed in another order, this
      // property would describe OperatorService instead.
      get { return global::AldaRia.Contracts.Grpc.CafeReflection.Descriptor.Services[0]; }
    }
  }
  /// <summary>OPERATOR ⇄ BACKEND.</summary>
  public static partial class OperatorService
  {
    /// <summary>
    /// OperatorService is a separate static class, so its private __ServiceName and __Method_*
    /// fields do not clash with AgentService's identically named ones. The same textual-order rule
    /// applies: this string must stay above the descriptors that read it.
    /// </summary>
    static readonly string __ServiceName = "cafe.OperatorService";

    /// <summary>
    /// This is unary, with SendCommandRequest in and SendCommandReply out. SetWorkstationState
    /// reuses the same reply type.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'SendCommand' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.SendCommandRequest, global::AldaRia.Contracts.Grpc.SendCommandReply> __Method_SendCommand = new grpc::Method<global::AldaRia.Contracts.Grpc.SendCommandRequest, global::AldaRia.Contracts.Grpc.SendCommandReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendCommand",
        __Marshaller_cafe_SendCommandRequest,
        __Marshaller_cafe_SendCommandReply);

    /// <summary>
    /// This is unary, with ListWorkstationsRequest in and ListWorkstationsReply out, at path
    /// "/cafe.OperatorService/ListWorkstations".
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'ListWorkstations' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.ListWorkstationsRequest, global::AldaRia.Contracts.Grpc.ListWorkstationsReply> __Method_ListWorkstations = new grpc::Method<global::AldaRia.Contracts.Grpc.ListWorkstationsRequest, global::AldaRia.Contracts.Grpc.ListWorkstationsReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListWorkstations",
        __Marshaller_cafe_ListWorkstationsRequest,
        __Marshaller_cafe_ListWorkstationsReply);

    /// <summary>
    /// This is unary, with WorkstationIdRequest in and ThumbnailReply out. It reads a thumbnail,
    /// whereas AgentService.ReportThumbnail sends one in a ThumbnailRequest.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'GetThumbnail' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.WorkstationIdRequest, global::AldaRia.Contracts.Grpc.ThumbnailReply> __Method_GetThumbnail = new grpc::Method<global::AldaRia.Contracts.Grpc.WorkstationIdRequest, global::AldaRia.Contracts.Grpc.ThumbnailReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetThumbnail",
        __Marshaller_cafe_WorkstationIdRequest,
        __Marshaller_cafe_ThumbnailReply);

    /// <summary>
    /// This is unary, with StartSessionRequest in and SessionReply out. Five session descriptors in
    /// this class (Start, Pause, Resume, Extend, End) all reply with SessionReply.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'StartSession' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.StartSessionRequest, global::AldaRia.Contracts.Grpc.SessionReply> __Method_StartSession = new grpc::Method<global::AldaRia.Contracts.Grpc.StartSessionRequest, global::AldaRia.Contracts.Grpc.SessionReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "StartSession",
        __Marshaller_cafe_StartSessionRequest,
        __Marshaller_cafe_SessionReply);

    /// <summary>
    /// PauseSession and ResumeSession take only a WorkstationIdRequest, so they are addressed by
    /// workstation alone. The method name decides which operation runs.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'PauseSession' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.WorkstationIdRequest, global::AldaRia.Contracts.Grpc.SessionReply> __Method_PauseSession = new grpc::Method<global::AldaRia.Contracts.Grpc.WorkstationIdRequest, global::AldaRia.Contracts.Grpc.SessionReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "PauseSession",
        __Marshaller_cafe_WorkstationIdRequest,
        __Marshaller_cafe_SessionReply);

    /// <summary>
    /// This method has the same marshallers as PauseSession, at path
    /// "/cafe.OperatorService/ResumeSession".
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'ResumeSession' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.WorkstationIdRequest, global::AldaRia.Contracts.Grpc.SessionReply> __Method_ResumeSession = new grpc::Method<global::AldaRia.Contracts.Grpc.WorkstationIdRequest, global::AldaRia.Contracts.Grpc.SessionReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ResumeSession",
        __Marshaller_cafe_WorkstationIdRequest,
        __Marshaller_cafe_SessionReply);

    /// <summary>
    /// Of the session calls, this one and StartSession have their own request types. The others
    /// take only WorkstationIdRequest.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'ExtendSession' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.ExtendSessionRequest, global::AldaRia.Contracts.Grpc.SessionReply> __Method_ExtendSession = new grpc::Method<global::AldaRia.Contracts.Grpc.ExtendSessionRequest, global::AldaRia.Contracts.Grpc.SessionReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ExtendSession",
        __Marshaller_cafe_ExtendSessionRequest,
        __Marshaller_cafe_SessionReply);

    /// <summary>
    /// This method shares its name with AgentService's EndSession, but the paths differ
    /// ("/cafe.OperatorService/EndSession" versus "/cafe.AgentService/EndSession"). Its reply is
    /// SessionReply rather than AgentAck, so a handler for one cannot serve the other.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'EndSession' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.WorkstationIdRequest, global::AldaRia.Contracts.Grpc.SessionReply> __Method_EndSession = new grpc::Method<global::AldaRia.Contracts.Grpc.WorkstationIdRequest, global::AldaRia.Contracts.Grpc.SessionReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "EndSession",
        __Marshaller_cafe_WorkstationIdRequest,
        __Marshaller_cafe_SessionReply);

    /// <summary>
    /// This is unary, with SetStateRequest in and SendCommandReply out. It shares its reply
    /// marshaller with SendCommand.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'SetWorkstationState' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.SetStateRequest, global::AldaRia.Contracts.Grpc.SendCommandReply> __Method_SetWorkstationState = new grpc::Method<global::AldaRia.Contracts.Grpc.SetStateRequest, global::AldaRia.Contracts.Grpc.SendCommandReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SetWorkstationState",
        __Marshaller_cafe_SetStateRequest,
        __Marshaller_cafe_SendCommandReply);

    /// <summary>
    /// This is unary, with ListDiagnosticsRequest in and ListDiagnosticsReply out.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'ListDiagnostics' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.ListDiagnosticsRequest, global::AldaRia.Contracts.Grpc.ListDiagnosticsReply> __Method_ListDiagnostics = new grpc::Method<global::AldaRia.Contracts.Grpc.ListDiagnosticsRequest, global::AldaRia.Contracts.Grpc.ListDiagnosticsReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListDiagnostics",
        __Marshaller_cafe_ListDiagnosticsRequest,
        __Marshaller_cafe_ListDiagnosticsReply);

    /// <summary>
    /// ServerStreaming: one DownloadDiagnosticRequest in, then a stream of DiagnosticChunk replies.
    /// These use the same message type the agent writes in ReportDiagnostic.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'DownloadDiagnostic' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.DownloadDiagnosticRequest, global::AldaRia.Contracts.Grpc.DiagnosticChunk> __Method_DownloadDiagnostic = new grpc::Method<global::AldaRia.Contracts.Grpc.DownloadDiagnosticRequest, global::AldaRia.Contracts.Grpc.DiagnosticChunk>(
        grpc::MethodType.ServerStreaming,
        __ServiceName,
        "DownloadDiagnostic",
        __Marshaller_cafe_DownloadDiagnosticRequest,
        __Marshaller_cafe_DiagnosticChunk);

    /// <summary>
    /// DuplexStreaming with E2eHandshake in both directions. It is the only duplex method in
    /// OperatorService.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'OpenRemoteSession' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.E2eHandshake, global::AldaRia.Contracts.Grpc.E2eHandshake> __Method_OpenRemoteSession = new grpc::Method<global::AldaRia.Contracts.Grpc.E2eHandshake, global::AldaRia.Contracts.Grpc.E2eHandshake>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "OpenRemoteSession",
        __Marshaller_cafe_E2eHandshake,
        __Marshaller_cafe_E2eHandshake);

    /// <summary>
    /// ServerStreaming: one RemoteSessionRef in, then any number of EncryptedFrame replies.
    /// EndRemoteSession takes the same RemoteSessionRef type.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'StreamRemoteScreen' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.RemoteSessionRef, global::AldaRia.Contracts.Grpc.EncryptedFrame> __Method_StreamRemoteScreen = new grpc::Method<global::AldaRia.Contracts.Grpc.RemoteSessionRef, global::AldaRia.Contracts.Grpc.EncryptedFrame>(
        grpc::MethodType.ServerStreaming,
        __ServiceName,
        "StreamRemoteScreen",
        __Marshaller_cafe_RemoteSessionRef,
        __Marshaller_cafe_EncryptedFrame);

    /// <summary>
    /// This is unary, one EncryptedInput per call, acknowledged with AgentAck.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'SendRemoteInput' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.EncryptedInput, global::AldaRia.Contracts.Grpc.AgentAck> __Method_SendRemoteInput = new grpc::Method<global::AldaRia.Contracts.Grpc.EncryptedInput, global::AldaRia.Contracts.Grpc.AgentAck>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SendRemoteInput",
        __Marshaller_cafe_EncryptedInput,
        __Marshaller_cafe_AgentAck);

    /// <summary>
    /// This method has the same message types as SendRemoteInput but uses ClientStreaming. Many
    /// EncryptedInput messages travel on one call and get one AgentAck in return. The distinct
    /// method name keeps the two routes apart.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'SendRemoteInputStream' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.EncryptedInput, global::AldaRia.Contracts.Grpc.AgentAck> __Method_SendRemoteInputStream = new grpc::Method<global::AldaRia.Contracts.Grpc.EncryptedInput, global::AldaRia.Contracts.Grpc.AgentAck>(
        grpc::MethodType.ClientStreaming,
        __ServiceName,
        "SendRemoteInputStream",
        __Marshaller_cafe_EncryptedInput,
        __Marshaller_cafe_AgentAck);

    /// <summary>
    /// This is unary, with RemoteSessionRef in and AgentAck out, at path
    /// "/cafe.OperatorService/EndRemoteSession".
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'EndRemoteSession' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.RemoteSessionRef, global::AldaRia.Contracts.Grpc.AgentAck> __Method_EndRemoteSession = new grpc::Method<global::AldaRia.Contracts.Grpc.RemoteSessionRef, global::AldaRia.Contracts.Grpc.AgentAck>(
        grpc::MethodType.Unary,
        __ServiceName,
        "EndRemoteSession",
        __Marshaller_cafe_RemoteSessionRef,
        __Marshaller_cafe_AgentAck);

    /// <summary>
    /// This is unary, with WakeRequest in and WakeReply out.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'WakeDevice' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.WakeRequest, global::AldaRia.Contracts.Grpc.WakeReply> __Method_WakeDevice = new grpc::Method<global::AldaRia.Contracts.Grpc.WakeRequest, global::AldaRia.Contracts.Grpc.WakeReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "WakeDevice",
        __Marshaller_cafe_WakeRequest,
        __Marshaller_cafe_WakeReply);

    /// <summary>
    /// This is unary, with ManageEnvelope in and ManageDeskReply out. Its types are distinct from
    /// the ManageDeskResult type that AgentService.PostManageResult accepts.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("GrpcCodeGenerator", "CS8981:The type name 'ManageDesk' collides in some form with a reserved keyword.", Justification = "Reserved is checked")]
    static readonly grpc::Method<global::AldaRia.Contracts.Grpc.ManageEnvelope, global::AldaRia.Contracts.Grpc.ManageDeskReply> __Method_ManageDesk = new grpc::Method<global::AldaRia.Contracts.Grpc.ManageEnvelope, global::AldaRia.Contracts.Grpc.ManageDeskReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ManageDesk",
        __Marshaller_cafe_ManageEnvelope,
        __Marshaller_cafe_ManageDeskReply);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      // Index 1 ties this class to the second service in CafeReflection's file descriptor. It must
      // stay distinct from AgentService's index 0, or both classes would report the same service.
      get { return global::AldaRia.Contracts.Grpc.CafeReflection.Descriptor.Services[1]; }
    }
  }
}
#endregion
