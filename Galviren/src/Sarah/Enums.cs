namespace Sarah
{
    public enum DeviceType
    {
        None,
        Aegas,
        EcrDevice,
        PC3000,
        POSClient,
        FiskalPRO,
        DisplayPortos,
        FiskalProPay,
        P3Pay,
        MPosPay,
        OneposPay,
        EKasaCRPOS,
        DeviceIdAEYA,
        EcrECRv2,
        PayTerm,
        EcrTBcloud,
        EcrECRclasic,
        CashPrinter,
        CPayMessages,
        Scanner,
        CashDrawer,
        ElcomWeightScale,
        POSINServer,
        SarahClient,
        /// <summary>
        /// The Portos app's payment terminal (the setup page's preset 81; it has no config of its own).
        /// </summary>
        portos_terminal,
    }

    /// <summary>
    /// Kinds of comm servers and clients.
    /// </summary>
    public enum CommClientType
    {
        MessagingClient,
        MSS,
        HttpServer,
        PomServer,
        PosApiClient,
        FullClient,
    }

    /// <summary>
    /// State of a client or destination group on the messaging hub.
    /// </summary>
    public enum ClientState
    {
        Suspended,
    }

    public enum EKasaLocationType
    {
        LongLat,
        RealEstateListing,
        Opis,
    }

    /// <summary>
    /// Place of an eKasa cash register (GPS, address or description).
    /// </summary>
    public partial class EKasaLocation
    {
        public EKasaLocationType Type { get; set; }
        public decimal Longitude { get; set; }
        public decimal Latitude { get; set; }
        public string Municipality { get; set; }
        public string StreetName { get; set; }
        public string PropertyRegNumber { get; set; }
        public string BuildingNumber { get; set; }
        public string PostalCode { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Answer to a server test or version request.
    /// </summary>
    public class ServerState
    {
        public ServerState(string shortVersion)
        {
            ShortVersion = shortVersion;
        }

        public string ShortVersion { get; }
        public string ServerVersion { get; set; }
        public DeviceType DeviceType { get; set; }
        public bool DeviceIsReady { get; set; }
    }
}
