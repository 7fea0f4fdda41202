/*
 * Fetches location records from a VTS HTTP service through a lazily built JSON client. The
 * constructor reads the API key once from the reporting endpoint. The client's base URL comes from
 * the same endpoint when Client is first accessed and is then cached, so later endpoint changes do
 * not reach it. GetLocation escapes the id and unwraps the response envelope, and Dispose releases
 * the client only if it was created.
 */
using System;
using CipDevice.Interface;
using HardwareLibrary.Interfaces;
using HardwareLibrary.net.cloudapp.melletro;
using Messaging;
using Messaging.Messages;
using ServiceStack;

// ReSharper disable once CheckNamespace

namespace HardwareLibrary
{
    public class VtsClient : IVtsClient, IDisposable
    {
        private readonly IEasyIntegrator _easyIntegrator;
        private string _apiKey { get; set; }
        private void setApiKey()
        {
            _apiKey = StaticMethods.getTSLApiKey(_easyIntegrator.CommunicationFields.ReportingEndpoint);
        }

        public VtsClient(IEasyIntegrator easyIntegrator)
        {
            _easyIntegrator = easyIntegrator;
            setApiKey();
        }

        public string BaseUrl
        {
            get => StaticMethods.getVTSUrl(_easyIntegrator.CommunicationFields.ReportingEndpoint) + "/vts";
        }

        private IJsonServiceClient _client;
        public IJsonServiceClient Client
        {
            get
            {
                // Created on first use; the x-apikey header carries the key read in the
                // constructor.
                return _client ?? (_client = new JsonServiceClient(BaseUrl)
                {
                    Headers = { { "x-apikey", _apiKey } }
                });
            }
        }

        public void Dispose()
        {
            _client?.Dispose();
        }

        public Location GetLocation(string locationId)
        {
            // Escaping keeps slashes or spaces in the id from changing the request path.
            var id = Uri.EscapeDataString(locationId);
            var envelope = Client.Get<LocationEnvelope>("/Location/" + id);
            // Null when the response has no body or no Location.
            return envelope?.Location;
        }

        /// <summary>
        /// Mirrors the response shape, where the record sits under a Location property.
        /// </summary>
        private class LocationEnvelope
        {
            public Location Location { get; set; }
        }
    }    
}
