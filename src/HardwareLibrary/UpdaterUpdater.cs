/*
 * Works out a location id and a computer id once, in the constructor, by asking the injected
 * integrator. It also exposes settable computer, update and assembly state for callers to fill in.
 */
using System.Collections.Generic;
using System.IO.Compression;
using Britetec.Utilities;
using CipDevice.Interface;
using cipupdater;
using Messaging;
using Messaging.Messages;

namespace HardwareLibrary
{
    public class UpdaterUpdater
    {
        private readonly IEasyIntegrator _easyIntegrator;

        public string LocationId { get; set; }

        public string ComputerId { get; set; }

        public Computer Computer { get; set; }

        public IList<SoftwareUpdate> Updates { get; set; }

        public List<BritetecAssembly> CurrentAssemblies { get; set; }

        public UpdaterUpdater(IEasyIntegrator easyIntegrator)
        {
            _easyIntegrator = easyIntegrator;

            // A blank or whitespace configured id counts as missing, so one is fetched with
            // GetLocationId(false). On both paths ComputerId is looked up from the chosen
            // LocationId, so it must be set second.
            if (string.IsNullOrWhiteSpace(_easyIntegrator.ConfigFields.LocationId))
            {
                LocationId = _easyIntegrator.GetLocationId(false);
                ComputerId = _easyIntegrator.GetComputerId(LocationId);
            }
            else
            {
                LocationId = _easyIntegrator.ConfigFields.LocationId;
                ComputerId = _easyIntegrator.GetComputerId(LocationId);
            }
        }

        public bool NeedsUpdate()
        {
            return false;
        }

        public bool UpdateUpdater()
        {
            return true;
        }
    }
}
