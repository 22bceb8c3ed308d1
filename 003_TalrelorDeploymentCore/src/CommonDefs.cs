/*
 * Holds fixed identifiers used by the deployment code: two device type GUIDs, the product codes of
 * each suite release, and a map from instrument product code strings to instrument type names. The
 * product code list and the instrument map are each built on first read. Both properties then hand
 * back the same cached instance on every later call, so any change a caller makes to a returned
 * collection is seen by all later readers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrelor.Deployment.Core
{
    public static class CommonDefs
    {
        /// <summary>
        /// Readonly GUIDs for the application server and workstation device types; the Guid
        /// constructor accepts this hyphen-free 32-digit string form.
        /// </summary>
        public static readonly Guid DeviceTypeID_AppServer = new Guid("96DCE6A5DB2F459B8DA683FDB098A89C");
        public static readonly Guid DeviceTypeID_Workstation = new Guid("BB388F71D028490E9E97AD23625F99C0");

        // To identify what products are in the MSI, every time we add a new product, we will create a new patch to modify the "ProductCode" column in the ModifiedUninstallInformation table every time we add a new ProductCode
        public static Guid patchCode_UNIFI_1_6_1 = new Guid("A39481DB-23D1-44DD-ADD7-5045117DDE44"); // Version 1.6.1 UNIFI as well as later versions will have this "UpgradeCode" in the MSI (to support re-answering the MSI configurations when upgrading)
        /// <summary>
        /// These release codes are plain static fields, not readonly, so they can be reassigned at
        /// run time; the product list copies whatever values they hold at its first read.
        /// </summary>
        public static Guid productCode_UNIFI_1_0 = new Guid("BE28846F-6796-4C1D-8134-ADF60E65DB26"); // Version 1.0 UNIFI product code
        public static Guid productCode_UNIFI_1_5 = new Guid("495F6355-FAAF-4D1F-93F8-F3E7B20E94A1"); // Version 1.5 UNIFI product code
        public static Guid productCode_UNIFI_1_5_Client = new Guid("3FBDDA0B-7A00-48EC-BB2F-11CB967E30F0"); // Version 1.5 UNIFI client product code
        public static Guid productCode_UNIFI_1_6 = new Guid("BEB58BA8-F49C-41D2-8AAC-8F300557CE55"); // Version 1.6 UNIFI product code
        /// <summary>
        /// Same GUID as the 1.5 client code, which is why the product list is passed through
        /// Distinct.
        /// </summary>
        public static Guid productCode_UNIFI_1_6_Client = new Guid("3FBDDA0B-7A00-48EC-BB2F-11CB967E30F0"); // Version 1.6 UNIFI client product code
        public static Guid productCode_UNIFI_1_7 = new Guid("CADDA73D-3B1D-4DA0-A533-ED2B34BA29BE"); // Version 1.7 UNIFI product code
        public static Guid productCode_UNIFI_1_8 = new Guid("636B01C4-B4C7-420B-829E-989DE47297D0"); // Version 1.8 UNIFI product code
        /// <summary>
        /// Static initializers run in text order, so the 1.8 code is already set here; Guid is a
        /// value type, so this field keeps that value even if the 1.8 field is later reassigned.
        /// </summary>
        public static readonly Guid productCode_UNIFI_CURRENT_VERSION = productCode_UNIFI_1_8; // Remember to update the "productCode_UNIFI_CURRENT_VERSION" whenever important features are added/updated so that we can keep track what the latest UNIFI version installed is on a given system

        private static List<Guid> _UNIFI = null;
        public static List<Guid> UNIFI_Products
        {
            get
            {
                if (_UNIFI == null)
                {
                    _UNIFI = new List<Guid>();
                    _UNIFI.Add(productCode_UNIFI_1_0);
                    _UNIFI.Add(productCode_UNIFI_1_5);
                    _UNIFI.Add(productCode_UNIFI_1_5_Client);
                    _UNIFI.Add(productCode_UNIFI_1_6);
                    _UNIFI.Add(productCode_UNIFI_1_6_Client);
                    _UNIFI.Add(productCode_UNIFI_1_7);
                    _UNIFI.Add(productCode_UNIFI_1_8);
                    // Distinct drops the repeated client GUID, so the seven additions yield six
                    // entries.
                    _UNIFI = _UNIFI.Distinct().ToList();
                }
                return _UNIFI;
            }
        }

        private static Dictionary<string, string> _productCode = null;
        public static Dictionary<string, string> Instruments_Products
        {
            get
            {
                if (_productCode == null)
                {
                    // Keys are braced, upper-case GUID strings and the default string comparer is
                    // case-sensitive, so a lookup only matches when the caller's code uses the
                    // same braces and casing; a lower-case form of the Alliance code finds
                    // nothing.
                    _productCode = new Dictionary<string, string>()
                    {
                        // The UNIFI instruments types
                        { @"{2F5B49B5-0AF4-4BA7-9851-14D1ADC093EB}", "Alliance"},
                        { @"{B266B4EF-F482-4493-A96C-DD676E268FE1}", "AVT" },
                        { @"{D230FF37-2F18-4C00-AD28-292D7F8E2FB7}", "BSM" },
                        { @"{8BCED98D-466F-4E7D-8C6B-C894494CCF01}", "CCBSM" },
                        { @"{01C70440-CEBB-4FE5-A367-C8C1FC15721E}", "CCM" },
                        { @"{DA0343E4-4A9A-4EDC-9CC4-B92C024DA99D}", "CM" },
                        { @"{871E9275-044F-4872-9413-333F1A9E165A}", "DEMO INSTRUMENT" },
                        { @"{E990F00D-136A-4BED-9172-0ACE10686631}", "ELS" },
                        { @"{997F5DFF-5BEC-4F55-968B-F86DA7007677}", "eSATIN" },
                        { @"{004818DF-3348-43CE-8B85-B72388FD8C36}", "FLR" },
                        { @"{D7A32EC7-ED01-4974-8E62-660D30C1346B}", "FTN" },
                        { @"{B763B41C-9078-40F9-BA6B-B71E8EE8EBFF}", "G2SQTOF" },
                        { @"{8342D7D2-7AE7-4E26-A6C9-F8F8160B78AC}", "G2STOF" },
                        { @"{9C3C4F9C-5F3E-4AD8-BF1A-E4783782BB48}", "nanoASM" },
                        { @"{C8D39AD2-D65B-4361-B37D-17FC394DF763}", "nanoBSM" },
                        { @"{770D4AD3-B08F-4837-941C-FA000EC673C1}", "nanoSM" },
                        { @"{0A2D82A5-5275-408C-90AC-4B21AB2BB87D}", "PDA" },
                        { @"{88F8FF71-F9E7-4F1D-9031-5DFC1B5A30BE}", "QSM" },
                        { @"{45AA7F2E-62A6-4433-AFC8-A238649A30E6}", "SM" },
                        { @"{23710608-FCD4-4D00-B935-3387835504FE}", "SynaptG2S" },
                        { @"{A2AA5642-F3E4-4640-99B5-DF3BF7786989}", "TUV" },
                        { @"{33D0A9EB-452E-4DAD-9781-B91A7054AB2A}", "XevoQTOF" },
                        { @"{42DF9365-8B08-430C-9EEA-7506F4EEC36A}", "XevoTOF" },
                        { @"{53A70427-4BB3-4F98-85B1-DED0A7265968}", "XevoTQ" },
                        { @"{DD11BB2D-40D5-4724-B061-2934E639D00C}", "XevoTQD" },
                        { @"{4CDA0F26-9BE7-49F6-87AD-EEF56B763B3A}", "XevoTQS"},
                    };
                }
                return _productCode;
            }
        }

    }
}
