/*
 * What the download states share: the device's endpoint and clients, the firmware with the page
 * counters, the optional progress sink and the next state (null once the download is finished).
 * Pages hold 512 bytes of the firmware file; CurrentPage counts from 0.
 */
using System.Net;
using Ixdalin.Net.Amc.Communications.AccessManagement;
using Ixdalin.Net.Amc.Communications.DeviceManagement;
using Ixdalin.Net.Amc.Communications.HostSecure;

namespace Ixdalin.Net.Amc.Communications.FirmwareManagement;

internal sealed class FirmwareDownloadContext
{
    public const int PageSize = 512;

    public FirmwareDownloadContext(
        EndPoint endPoint,
        Firmware firmware,
        IProgress<FirmwareDownloadProgress> downloadProgress,
        IAccessClientFactory accessClientFactory,
        IClientSession<IAccessClient> accessClientSession,
        IDeviceCapabilityClient deviceCapabilityClient,
        IHostSecureClient hostSecureClient)
    {
        EndPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
        Firmware = firmware ?? throw new ArgumentNullException(nameof(firmware));
        DownloadProgress = downloadProgress;
        AccessClientFactory = accessClientFactory ?? throw new ArgumentNullException(nameof(accessClientFactory));
        SetAccessClientSession(accessClientSession);
        DeviceCapabilityClient = deviceCapabilityClient ?? throw new ArgumentNullException(nameof(deviceCapabilityClient));
        HostSecureClient = hostSecureClient ?? throw new ArgumentNullException(nameof(hostSecureClient));
        BytesRemaining = firmware.Length;
        NumberOfPages = (firmware.Length + PageSize - 1) / PageSize;
    }

    /// <summary>
    /// Gets or sets the state to run next; null ends the download.
    /// </summary>
    public IDownloading State { get; set; }

    public EndPoint EndPoint { get; }

    public Firmware Firmware { get; }

    /// <summary>
    /// Gets the caller's progress sink, or null.
    /// </summary>
    public IProgress<FirmwareDownloadProgress> DownloadProgress { get; }

    public IAccessClientFactory AccessClientFactory { get; }

    public IClientSession<IAccessClient> AccessClientSession { get; private set; }

    public IDeviceCapabilityClient DeviceCapabilityClient { get; }

    public IHostSecureClient HostSecureClient { get; }

    /// <summary>
    /// Gets or sets the DKey and session identifier of the device's HSC session, when it has one.
    /// </summary>
    public HostSecureContext HostSecureContext { get; set; }

    public int CurrentPage { get; set; }

    public int BytesSent { get; set; }

    public int BytesRemaining { get; set; }

    public int NumberOfPages { get; }

    /// <summary>
    /// Gets the part of the firmware sent so far, from 0 to 1.
    /// </summary>
    public double Progress => (double)BytesSent / Firmware.Length;

    public bool IsDownloadCompleted => BytesRemaining == 0;

    /// <summary>
    /// Replaces the access session, after the device restarted.
    /// </summary>
    public void SetAccessClientSession(IClientSession<IAccessClient> accessClientSession)
    {
        AccessClientSession = accessClientSession ?? throw new ArgumentNullException(nameof(accessClientSession));
    }
}
