/*
 * Fills the About view's captions from a per-language resource set, and shows the DTM's tag and
 * description from DtmInfo next to catalog data of the loaded package. The package data is fetched
 * from the UI connector as a serialized PackageInfo. The constructor only stores its inputs, so
 * Initialize must run afterwards to fill the controls.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Windows.Controls;
using uDTM.Common;
using uDTM.Core2;
using uDTMBase.Common;
using uFdiDtm.Common;
using uFdiDtm.DataContracts;

namespace BRADETO.Ui.View
{
    /// <summary>
    /// The About view: the DTM's tag and description, and the device package it runs.
    /// </summary>
    public partial class AboutView : UserControl
    {
        /// <summary>
        /// Two-letter codes that have a Resources-XX string set; any other language falls back to
        /// EN.
        /// </summary>
        private static readonly string[] _Languages = { "EN", "RU", "ZH", "FR", "DE", "JA", "ES", "IT" };

        private ILogger _Log;
        private DtmInfo _DtmInfo;
        private IUDtmUIConnector2 _DtmUIConnector;

        public AboutView(ILogger log, DtmInfo dtmInfo, IUDtmUIConnector2 dtmUIConnector)
        {
            InitializeComponent();
            _Log = log;
            _DtmInfo = dtmInfo;
            _DtmUIConnector = dtmUIConnector;
        }

        /// <summary>
        /// This method fills the view with the DTM and package information.
        /// </summary>
        /// <returns>True if the package information was read.</returns>
        public bool Initialize()
        {
            // LanguageID is taken as an LCID. For 1031, the culture's two-letter name is "de",
            // upper-cased to "DE", which selects Resources-DE. An LCID the system does not know
            // throws here instead of falling back to EN.
            string language = CultureInfo.GetCultureInfo((int)_DtmInfo.LanguageID).TwoLetterISOLanguageName.ToUpperInvariant();
            ResourceManager resources = new ResourceManager("BRADETO.Ui.Resources.Strings.Resources-" + (Array.IndexOf(_Languages, language) < 0 ? "EN" : language), typeof(AboutView).Assembly);

            _Title.Text = resources.GetString("Res_About");
            _TagLabel.Text = resources.GetString("Res_Tag");
            _DescriptionLabel.Text = resources.GetString("Res_Description");
            _DeviceNameLabel.Text = resources.GetString("Res_Device_Name");
            _ManufacturerLabel.Text = resources.GetString("Res_Manufacturer");
            _VersionLabel.Text = resources.GetString("Res_Version");
            _LicenseLabel.Text = resources.GetString("Res_License");
            _Tag.Text = _DtmInfo.SystemTag;
            _Description.Text = _DtmInfo.Descriptor;

            string response = _DtmUIConnector.GetPackageInstanceInfo();
            // A null or empty answer counts as a failed read. The captions, tag and description
            // set above stay filled even when the method returns false.
            PackageInfo packageInfo = string.IsNullOrEmpty(response) ? null : DataContractSerializer<PackageInfo>.Deserialize(response, null);
            if (packageInfo == null || packageInfo.CatalogItem == null)
            {
                _Log.Error("AboutView::Initialize: PackageInstanceInfo is null or invalid");
                return false;
            }

            _DeviceName.Text = packageInfo.CatalogItem.GetDeviceName();
            _Manufacturer.Text = packageInfo.CatalogItem.Manufacturer;
            _Version.Text = packageInfo.CatalogItem.Version;
            // License stays empty when the package carries no instance information, and that still
            // counts as success.
            _License.Text = packageInfo.InstanceInfo == null ? string.Empty : packageInfo.InstanceInfo.LicenseType.ToString();
            return true;
        }
    }
}
