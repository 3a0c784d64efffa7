using System;

namespace Ixdalin.Net.Amc.Communications
{
    /// <summary>
    /// Represents the result of <see cref="IClientSessionFactory{TClient}.CreateSession"/>.
    /// </summary>
    /// <typeparam name="TClient">The type of the client.</typeparam>
    internal sealed class ClientSession<TClient> : IClientSession<TClient>
    {
        private static readonly Action _noAction = () => { };

        private readonly Action _disposeAction;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientSession{TClient}"/> class.
        /// </summary>
        /// <param name="client">The new client instance.</param>
        public ClientSession(TClient client)
        {
            Client = client ?? throw new ArgumentNullException(nameof(client));

            // A shared empty delegate lets Dispose call _disposeAction unconditionally, with no
            // null test.
            _disposeAction = _noAction;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientSession{TClient}"/> class.
        /// </summary>
        /// <param name="client">The new client instance.</param>
        /// <param name="disposeAction">
        /// The action that is called when the current instance is disposed.
        /// </param>
        public ClientSession(TClient client, Action disposeAction)
        {
            Client = client ?? throw new ArgumentNullException(nameof(client));
            // Unlike the one-argument constructor, a null action is rejected rather than replaced
            // by the no-op.
            _disposeAction = disposeAction ?? throw new ArgumentNullException(nameof(disposeAction));
        }

        /// <summary>
        /// Gets the client instance that has been created via <see cref="IClientSessionFactory{TClient}.CreateSession"/>.
        /// </summary>
        public TClient Client { get; }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Each call runs the action again; nothing here guards against a second Dispose, so
            // the action must tolerate repeats.
            _disposeAction();
        }
    }
}
