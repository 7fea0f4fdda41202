/*
 * Carries six FSA category amounts for a transaction, reads them from a child XML element and
 * writes them as two-decimal attributes.
 */
using System.Xml;
using CipDevice.Interface;
using CipEiServerWpf.Interfaces;

namespace HardwareLibrary
{
    public class FSATransFields : IFSATransFields
    {
        private readonly IEasyIntegrator _easyIntegrator;

        public decimal HealthCareAmount { get; set; }
        public decimal RxAmount { get; set; }
        public decimal ClinicalAmount { get; set; }
        public decimal DentalAmount { get; set; }
        public decimal VisionAmount { get; set; }
        public decimal CopayAmount { get; set; }

        public FSATransFields(IEasyIntegrator easyIntegrator)
        {
            _easyIntegrator = easyIntegrator;
        }

        /// <summary>
        /// Reads the child element named FSATransFields and assigns into the integrator's
        /// FsaTransFields, not into this object's own properties. setParameters writes this
        /// object's values, so the two match only when this instance is that one.
        /// </summary>
        public void populateTransFields(XmlElement root)
        {
            var elem = StaticMethods.GetElement(root, "FSATransFields", true);

            _easyIntegrator.FsaTransFields.HealthCareAmount = StaticMethods.GetDecimalField(elem, "HealthCareAmount");
            _easyIntegrator.FsaTransFields.RxAmount = StaticMethods.GetDecimalField(elem, "RxAmount");
            _easyIntegrator.FsaTransFields.ClinicalAmount = StaticMethods.GetDecimalField(elem, "ClinicalAmount");
            _easyIntegrator.FsaTransFields.DentalAmount = StaticMethods.GetDecimalField(elem, "DentalAmount");
            _easyIntegrator.FsaTransFields.VisionAmount = StaticMethods.GetDecimalField(elem, "VisionAmount");
            _easyIntegrator.FsaTransFields.CopayAmount = StaticMethods.GetDecimalField(elem, "CopayAmount");
        }

        public void setParameters(XmlElement paramsNode)
        {
            // F2 gives exactly two decimals with rounding, in the current culture's format: 12.5
            // becomes "12.50" and 3.456 becomes "3.46".
            paramsNode.SetAttribute("HealthCareAmount", HealthCareAmount.ToString("F2"));
            paramsNode.SetAttribute("RxAmount", RxAmount.ToString("F2"));
            paramsNode.SetAttribute("ClinicalAmount", ClinicalAmount.ToString("F2"));
            paramsNode.SetAttribute("DentalAmount", DentalAmount.ToString("F2"));
            paramsNode.SetAttribute("VisionAmount", VisionAmount.ToString("F2"));
            paramsNode.SetAttribute("CopayAmount", CopayAmount.ToString("F2"));
        }

        public void Clear()
        {
            HealthCareAmount = RxAmount = ClinicalAmount = DentalAmount = VisionAmount = CopayAmount = 0;
        }

        /// <summary>
        /// Returns this same instance, not a copy, so changes made through the result also change
        /// the source.
        /// </summary>
        public IFSATransFields SafeClone(IEasyIntegrator ei)
        {
            return this;
        }

    }
}
