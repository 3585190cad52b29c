/*
 * Gives the subscriber service an application identity by passing a key container to BaseApp, and
 * defines a WebSocket subscription server that holds a socket, a MongoDB subscriber collection and
 * a cancellation token, and releases the socket when disposed.
 */
using Wellato.SSO;
using GuestProfileService.ServiceModel;
using Microsoft.IdentityModel.Tokens;
using ServiceStack;
using System;
using System.Web;
using CydaNex;
using System.Net.WebSockets;
using System.Threading;
using MongoDB.Driver;
using MongoDB.Bson;

namespace GuestProfileService.ServiceInterface
{
    public class SubscriptionApp : BaseApp
    {
        public override string Id { get { return "SubscriberService"; } }

        /// <summary>
        /// The key container goes to BaseApp unchanged.
        /// </summary>
        public SubscriptionApp(string keyContainer) : base(keyContainer) { }
    }

    public class WebSocketSubscriptionServer : IDisposable
    {
        #region Private Variables
        private string ipAddress;
        private bool running = false;
        private IMongoCollection<Subscriber> subscribers;
        private WebSocket ws;
        private CancellationToken cancelToken;
        #endregion

        #region Public Functions

        /// <summary>
        /// Disposes of all resources when called.
        /// </summary>
        public void Dispose()
        {
            if (ws != null)
            {
                // Close the sockets connection.
                ws.Dispose();
                // Clearing the reference makes any later Dispose call skip the socket, so
                // disposing twice does nothing more.
                ws = null;
            }
        }
        #endregion
    }
}
