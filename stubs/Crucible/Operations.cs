// Stand-in for Crucible's operations and peer commands (ZalraRia.Cyribex.Crucible): requests and replies pass through the codec as bytes and are delivered locally.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class OperationDescriptor
    {
        public OperationDescriptor(string name, Version version) { Name = name; Version = version; }

        public string Name { get; }
        public Version Version { get; }
    }

    public interface IOperationCodec<TRequest, TReply>
    {
        byte[] EncodeRequest(TRequest value);
        TRequest DecodeRequest(byte[] bytes);
        byte[] EncodeReply(TReply value);
        TReply DecodeReply(byte[] bytes);
    }

    public enum OperationState
    {
        Pending,
        Succeeded,
        Rejected,
        RecoveryRequired,
        Failed,
        Cancelled
    }

    /// <summary>What a handler answers: done with a reply, refused, waiting (polled again each frame) or in need of recovery.</summary>
    public sealed class OperationExecution<T>
    {
        private OperationExecution(OperationState state, T reply, string reason, Func<OperationExecution<T>> poll) { State = state; Reply = reply; Reason = reason; Poll = poll; }

        public OperationState State { get; }
        public T Reply { get; }
        public string Reason { get; }
        internal Func<OperationExecution<T>> Poll { get; }

        public static OperationExecution<T> Success(T reply) => new OperationExecution<T>(OperationState.Succeeded, reply, null, null);
        public static OperationExecution<T> Rejected(string reason) => new OperationExecution<T>(OperationState.Rejected, default, reason, null);
        public static OperationExecution<T> Pending(Func<OperationExecution<T>> poll) => new OperationExecution<T>(OperationState.Pending, default, null, poll);
        public static OperationExecution<T> RecoveryRequired() => new OperationExecution<T>(OperationState.RecoveryRequired, default, "RecoveryRequired", null);
    }

    public sealed class OperationResult<T>
    {
        internal OperationResult(OperationState state, T reply, string reason) { State = state; Reply = reply; Reason = reason; }

        public OperationState State { get; }
        public T Reply { get; }
        public string Reason { get; }
    }

    public sealed class OperationIdentity
    {
        internal OperationIdentity(string requestId) => RequestId = requestId;

        public string RequestId { get; }
    }

    /// <summary>What the authority knows about a request while it handles it.</summary>
    public class AuthorityContext
    {
        internal AuthorityContext(SessionSnapshot session, bool isLocal, string senderId, string requestId)
        {
            Session = session; IsLocal = isLocal; SenderId = senderId; Identity = new OperationIdentity(requestId);
        }

        public SessionSnapshot Session { get; }
        public bool IsLocal { get; }
        public string SenderId { get; }
        public OperationIdentity Identity { get; }
        /// <summary>Set once the handler has acted; a failure after it needs recovery rather than a retry.</summary>
        public bool DecisionMade { get; private set; }

        public void MarkDecisionMade() => DecisionMade = true;
    }

    public sealed class PeerCommandContext : AuthorityContext
    {
        internal PeerCommandContext(SessionSnapshot session, bool isLocal, string senderId, string requestId, bool serverConnectionVerified)
            : base(session, isLocal, senderId, requestId) => ServerConnectionVerified = serverConnectionVerified;

        public bool ServerConnectionVerified { get; }
    }

    internal class OperationHandler
    {
        internal ProductRegistration Owner;
    }

    internal sealed class OperationHandler<TRequest, TReply> : OperationHandler
    {
        internal IOperationCodec<TRequest, TReply> Codec;
        internal Func<AuthorityContext, TRequest, OperationExecution<TReply>> Handler;
    }

    /// <summary>Registers the handlers of a product's operations (or peer commands) by name.</summary>
    public sealed class OperationService
    {
        private readonly bool peer;
        private static int requests;

        internal OperationService(bool peer) => this.peer = peer;

        public IDisposable Register<TRequest, TReply>(ProductRegistration registration, OperationDescriptor descriptor,
            IOperationCodec<TRequest, TReply> codec, Func<AuthorityContext, TRequest, OperationExecution<TReply>> handler)
        {
            if (registration == null || !registration.IsActive) throw new InvalidOperationException("An active product registration is required.");
            Dictionary<string, OperationHandler> table = peer ? Plugin.Services.peerCommands : Plugin.Services.operations;
            if (table.ContainsKey(descriptor.Name)) throw new InvalidOperationException(descriptor.Name + " is already registered.");
            var held = new OperationHandler<TRequest, TReply> { Owner = registration, Codec = codec, Handler = handler };
            table.Add(descriptor.Name, held);
            return new Release(() =>
            {
                if (table.TryGetValue(descriptor.Name, out OperationHandler current) && current == held) table.Remove(descriptor.Name);
            });
        }

        public IDisposable Register<TRequest, TReply>(ProductRegistration registration, OperationDescriptor descriptor,
            IOperationCodec<TRequest, TReply> codec, Func<PeerCommandContext, TRequest, OperationExecution<TReply>> handler) =>
            Register<TRequest, TReply>(registration, descriptor, codec, (context, request) => handler((PeerCommandContext)context, request));

        internal static string NextRequestId() => "request-" + Interlocked.Increment(ref requests).ToString(CultureInfo.InvariantCulture);

        internal static string LocalPeer() => ZNet.GetUID().ToString(CultureInfo.InvariantCulture);

        /// <summary>Encodes the request, hands the decoded copy to the handler, polls a pending execution each frame, and decodes the reply.</summary>
        internal static Task<OperationResult<TReply>> Deliver<TRequest, TReply>(Dictionary<string, OperationHandler> table, string name,
            TRequest request, AuthorityContext context, CancellationToken cancellation)
        {
            var completion = new TaskCompletionSource<OperationResult<TReply>>();
            if (!table.TryGetValue(name, out OperationHandler found) || !(found is OperationHandler<TRequest, TReply> handler))
            {
                completion.SetResult(new OperationResult<TReply>(OperationState.Failed, default, "UnknownOperation"));
                return completion.Task;
            }

            Func<OperationExecution<TReply>> step = () => handler.Handler(context, handler.Codec.DecodeRequest(handler.Codec.EncodeRequest(request)));
            bool Poll()
            {
                try
                {
                    if (cancellation.IsCancellationRequested)
                    {
                        completion.SetResult(new OperationResult<TReply>(OperationState.Cancelled, default, "Cancelled"));
                        return true;
                    }

                    OperationExecution<TReply> execution = step();
                    if (execution.State == OperationState.Pending)
                    {
                        step = execution.Poll;
                        return false;
                    }

                    TReply reply = execution.State == OperationState.Succeeded ? handler.Codec.DecodeReply(handler.Codec.EncodeReply(execution.Reply)) : default;
                    completion.SetResult(new OperationResult<TReply>(execution.State, reply, execution.Reason));
                }
                catch (Exception error)
                {
                    completion.SetResult(new OperationResult<TReply>(context.DecisionMade ? OperationState.RecoveryRequired : OperationState.Failed, default, error.Message));
                }

                return true;
            }

            if (!Poll()) Plugin.Defer(Poll);
            return completion.Task;
        }
    }

    /// <summary>Asks the authority to run an operation.</summary>
    public sealed class RequestClient
    {
        public Task<OperationResult<TReply>> InvokeAsync<TRequest, TReply>(string operation, TRequest request, CancellationToken cancellation) =>
            OperationService.Deliver<TRequest, TReply>(Plugin.Services.operations, operation, request,
                new AuthorityContext(Plugin.Session, true, OperationService.LocalPeer(), OperationService.NextRequestId()), cancellation);
    }

    /// <summary>Sends a command to one peer (the owner of an object); it runs here, local when the peer is this machine.</summary>
    public sealed class PeerCommandClient
    {
        public Task<OperationResult<TReply>> SendAsync<TRequest, TReply>(string peer, string command, string requestId, TRequest request, CancellationToken cancellation) =>
            OperationService.Deliver<TRequest, TReply>(Plugin.Services.peerCommands, command, request,
                new PeerCommandContext(Plugin.Session, peer == OperationService.LocalPeer(), OperationService.LocalPeer(), requestId, Plugin.Session.Role == SessionRole.Client), cancellation);
    }
}
