#pragma warning disable 0414, 1591, 8981, 0612
#region Designer generated code

using grpc = global::Grpc.Core;

namespace AldaRia.Contracts.Grpc {
  // The other half of CafeGrpc.cs's two classes. The marshallers are properties, not fields: the method fields in CafeGrpc.cs
  // are initialised first, and a field declared in this file would still be null when they read it.
  public static partial class AgentService
  {
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
    {
      #if !GRPC_DISABLE_PROTOBUF_BUFFER_SERIALIZATION
      if (message is global::Google.Protobuf.IBufferMessage)
      {
        context.SetPayloadLength(message.CalculateSize());
        global::Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
        context.Complete();
        return;
      }
      #endif
      context.Complete(global::Google.Protobuf.MessageExtensions.ToByteArray(message));
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static class __Helper_MessageCache<T>
    {
      public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
    {
      #if !GRPC_DISABLE_PROTOBUF_BUFFER_SERIALIZATION
      if (__Helper_MessageCache<T>.IsBufferMessage)
      {
        return parser.ParseFrom(context.PayloadAsReadOnlySequence());
      }
      #endif
      return parser.ParseFrom(context.PayloadAsNewBuffer());
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.RegisterRequest> __Marshaller_cafe_RegisterRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.RegisterRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.RegisterReply> __Marshaller_cafe_RegisterReply => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.RegisterReply.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.GetChallengeRequest> __Marshaller_cafe_GetChallengeRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.GetChallengeRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.GetChallengeReply> __Marshaller_cafe_GetChallengeReply => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.GetChallengeReply.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.HeartbeatRequest> __Marshaller_cafe_HeartbeatRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.HeartbeatRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.HeartbeatReply> __Marshaller_cafe_HeartbeatReply => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.HeartbeatReply.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.CommandStreamRequest> __Marshaller_cafe_CommandStreamRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.CommandStreamRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.WorkstationCommand> __Marshaller_cafe_WorkstationCommand => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.WorkstationCommand.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.MemberLoginRequest> __Marshaller_cafe_MemberLoginRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.MemberLoginRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.MemberLoginReply> __Marshaller_cafe_MemberLoginReply => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.MemberLoginReply.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.WorkstationIdRequest> __Marshaller_cafe_WorkstationIdRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.WorkstationIdRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.AgentAck> __Marshaller_cafe_AgentAck => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.AgentAck.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ThumbnailRequest> __Marshaller_cafe_ThumbnailRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ThumbnailRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ScreenFrame> __Marshaller_cafe_ScreenFrame => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ScreenFrame.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ClipboardReport> __Marshaller_cafe_ClipboardReport => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ClipboardReport.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.BackgroundRequest> __Marshaller_cafe_BackgroundRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.BackgroundRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.BackgroundReply> __Marshaller_cafe_BackgroundReply => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.BackgroundReply.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ChatMessage> __Marshaller_cafe_ChatMessage => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ChatMessage.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.MenuReply> __Marshaller_cafe_MenuReply => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.MenuReply.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.SubmitOrderRequest> __Marshaller_cafe_SubmitOrderRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.SubmitOrderRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.DiagnosticChunk> __Marshaller_cafe_DiagnosticChunk => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.DiagnosticChunk.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.UpdateCheckRequest> __Marshaller_cafe_UpdateCheckRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.UpdateCheckRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.UpdateOffer> __Marshaller_cafe_UpdateOffer => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.UpdateOffer.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.UpdateChunkRequest> __Marshaller_cafe_UpdateChunkRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.UpdateChunkRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.UpdateChunk> __Marshaller_cafe_UpdateChunk => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.UpdateChunk.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.AllocateTunnelRequest> __Marshaller_cafe_AllocateTunnelRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.AllocateTunnelRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.AllocateTunnelReply> __Marshaller_cafe_AllocateTunnelReply => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.AllocateTunnelReply.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ReleaseTunnelRequest> __Marshaller_cafe_ReleaseTunnelRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ReleaseTunnelRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ListTunnelsRequest> __Marshaller_cafe_ListTunnelsRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ListTunnelsRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ListTunnelsReply> __Marshaller_cafe_ListTunnelsReply => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ListTunnelsReply.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.TunnelChunk> __Marshaller_cafe_TunnelChunk => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.TunnelChunk.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ManageDeskResult> __Marshaller_cafe_ManageDeskResult => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ManageDeskResult.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.AgentE2eMessage> __Marshaller_cafe_AgentE2eMessage => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.AgentE2eMessage.Parser));
  }
  public static partial class OperatorService
  {
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
    {
      #if !GRPC_DISABLE_PROTOBUF_BUFFER_SERIALIZATION
      if (message is global::Google.Protobuf.IBufferMessage)
      {
        context.SetPayloadLength(message.CalculateSize());
        global::Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
        context.Complete();
        return;
      }
      #endif
      context.Complete(global::Google.Protobuf.MessageExtensions.ToByteArray(message));
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static class __Helper_MessageCache<T>
    {
      public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
    {
      #if !GRPC_DISABLE_PROTOBUF_BUFFER_SERIALIZATION
      if (__Helper_MessageCache<T>.IsBufferMessage)
      {
        return parser.ParseFrom(context.PayloadAsReadOnlySequence());
      }
      #endif
      return parser.ParseFrom(context.PayloadAsNewBuffer());
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.SendCommandRequest> __Marshaller_cafe_SendCommandRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.SendCommandRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.SendCommandReply> __Marshaller_cafe_SendCommandReply => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.SendCommandReply.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ListWorkstationsRequest> __Marshaller_cafe_ListWorkstationsRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ListWorkstationsRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ListWorkstationsReply> __Marshaller_cafe_ListWorkstationsReply => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ListWorkstationsReply.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.WorkstationIdRequest> __Marshaller_cafe_WorkstationIdRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.WorkstationIdRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ThumbnailReply> __Marshaller_cafe_ThumbnailReply => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ThumbnailReply.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.StartSessionRequest> __Marshaller_cafe_StartSessionRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.StartSessionRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.SessionReply> __Marshaller_cafe_SessionReply => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.SessionReply.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ExtendSessionRequest> __Marshaller_cafe_ExtendSessionRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ExtendSessionRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.SetStateRequest> __Marshaller_cafe_SetStateRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.SetStateRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ListDiagnosticsRequest> __Marshaller_cafe_ListDiagnosticsRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ListDiagnosticsRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ListDiagnosticsReply> __Marshaller_cafe_ListDiagnosticsReply => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ListDiagnosticsReply.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.DownloadDiagnosticRequest> __Marshaller_cafe_DownloadDiagnosticRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.DownloadDiagnosticRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.DiagnosticChunk> __Marshaller_cafe_DiagnosticChunk => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.DiagnosticChunk.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.E2eHandshake> __Marshaller_cafe_E2eHandshake => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.E2eHandshake.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.RemoteSessionRef> __Marshaller_cafe_RemoteSessionRef => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.RemoteSessionRef.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.EncryptedFrame> __Marshaller_cafe_EncryptedFrame => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.EncryptedFrame.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.EncryptedInput> __Marshaller_cafe_EncryptedInput => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.EncryptedInput.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.AgentAck> __Marshaller_cafe_AgentAck => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.AgentAck.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.WakeRequest> __Marshaller_cafe_WakeRequest => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.WakeRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.WakeReply> __Marshaller_cafe_WakeReply => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.WakeReply.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ManageEnvelope> __Marshaller_cafe_ManageEnvelope => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ManageEnvelope.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static grpc::Marshaller<global::AldaRia.Contracts.Grpc.ManageDeskReply> __Marshaller_cafe_ManageDeskReply => grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::AldaRia.Contracts.Grpc.ManageDeskReply.Parser));
  }
}
#endregion
