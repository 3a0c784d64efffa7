/*
 * STAND-IN for an AMC device, continued: its firmware, as the firmware download sees it.
 * - "l9" telegrams: PPPP cccc PPPP (+ data). cccc 0002 is the cold start: the device restarts into
 *   its bootloader, drops the pages it holds and answers (see AmcDevice.cs). cccc 0000 is page PPPP,
 *   which it keeps and acknowledges with "q2" PPPP. cccc 0001 starts the firmware it received
 *   (PPPP = number of pages); no answer.
 * - "os" (the OS telegram): "sF" with the bootloader's version while in the bootloader; otherwise
 *   "sL" with the running version. After the start telegram the first UpdatingReplies OS telegrams
 *   still report 'U' at data[50] (updating); then the device runs the version in the header of the
 *   firmware it received, or VersionAfterUpdate when that is given.
 * The data of an OS telegram: the 20-character raw version, padded to 50, then the state character.
 */
using System.Text;
using Ixdalin.Net.Amc.Communications.FirmwareManagement;

namespace Ixdalin.Net.Amc.Communications.Stubs;

public sealed partial class AmcDevice
{
    private const int _osTelegramStateIndex = 50;

    private readonly object _firmwareLock = new object();
    private readonly SortedDictionary<int, string> _firmwarePages = new SortedDictionary<int, string>();
    private bool _isInBootloader;
    private int _updatingRepliesLeft;
    private string _runningVersion;

    /// <summary>
    /// The raw version of the application the device runs before any update.
    /// </summary>
    public string ApplicationVersion { get; init; } = "02.06abc01.00.00wxyz";

    /// <summary>
    /// The raw version of the device's bootloader.
    /// </summary>
    public string BootloaderVersion { get; init; } = "00.03abc01.00.00wxyz";

    /// <summary>
    /// How many OS telegrams after the start telegram report that the device is still updating.
    /// </summary>
    public int UpdatingReplies { get; init; } = 1;

    /// <summary>
    /// The raw version the device comes back with after an update; null: the version of the firmware it received.
    /// </summary>
    public string VersionAfterUpdate { get; init; }

    /// <summary>
    /// The firmware pages the device holds, by page number.
    /// </summary>
    public IReadOnlyDictionary<int, string> FirmwarePages
    {
        get
        {
            lock (_firmwareLock)
            {
                return new SortedDictionary<int, string>(_firmwarePages);
            }
        }
    }

    private Task AnswerFirmwareTelegramAsync(string data)
    {
        lock (_firmwareLock)
        {
            var generation = _stackGeneration;
            switch (data.Length >= 12 ? data.Substring(4, 4) : null)
            {
                case "0000":
                    _firmwarePages[int.Parse(data.Substring(0, 4))] = data.Substring(12);
                    return _stack.AccessControlManagementService.SendAsync("q2", data.Substring(0, 4), _stopped.Token);

                case "0001":
                    var image = Encoding.ASCII.GetBytes(string.Concat(_firmwarePages.Values));
                    _runningVersion = VersionAfterUpdate ?? FirmwareMetadataExtractor.FromEncodedFirmwareHeader(image).FirmwareVersion.Version;
                    _isInBootloader = false;
                    _updatingRepliesLeft = UpdatingReplies;
                    return Task.Run(() => RestartAsync(generation));

                default:
                    _isInBootloader = true;
                    _firmwarePages.Clear();
                    return _stack.AccessControlManagementService.SendAsync(_coldStartReplyType, string.Empty, _stopped.Token)
                        .ContinueWith(_ => RestartAsync(generation)).Unwrap();
            }
        }
    }

    private Task AnswerOsTelegramAsync()
    {
        string type;
        string data;
        lock (_firmwareLock)
        {
            var isUpdating = !_isInBootloader && _updatingRepliesLeft > 0;
            _updatingRepliesLeft -= isUpdating ? 1 : 0;
            type = _isInBootloader ? "sF" : "sL";
            var version = _isInBootloader ? BootloaderVersion : _runningVersion ?? ApplicationVersion;
            data = version.PadRight(_osTelegramStateIndex, '0') + (isUpdating ? 'U' : '-');
        }

        return _stack.AccessControlManagementService.SendAsync(type, data, _stopped.Token);
    }
}
