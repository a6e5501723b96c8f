// Stand-in for the maker's device library (JcaController.Reprogramming): reprograms a simulated
// device, stepping through the states a real bootloader session reports.
using JcaController.Communication;

namespace JcaController.Reprogramming
{
    public enum ReprogramState { ConnectToBootloader, Erasing, Reprogram, Cleanup, Rebooting, Disconnecting, Complete, Fail }

    public class ReprogramEventArgs : EventArgs
    {
        public ReprogramState CurrentState { get; set; }
        public int PercentageComplete { get; set; }
    }

    public interface IReprogrammer
    {
        event EventHandler<ReprogramEventArgs> ReprogramStatusUpdate;
        Task<bool> StartReprogramAsync(IDeviceConnection device, string fileName, byte[] fileData);
    }

    /// <summary>Stores the image on the device; an empty image or a closed device fails.</summary>
    public class Reprogrammer : IReprogrammer
    {
        private const int STEP_DELAY_MS = 100;

        public event EventHandler<ReprogramEventArgs>? ReprogramStatusUpdate;

        public async Task<bool> StartReprogramAsync(IDeviceConnection device, string fileName, byte[] fileData)
        {
            var simulated = (DeviceConnection)device;
            await Report(ReprogramState.ConnectToBootloader, 0);
            if (fileData.Length == 0 || simulated.IsClosed)
            {
                await Report(ReprogramState.Fail, 0);
                return false;
            }
            await Report(ReprogramState.Erasing, 0);
            for (int percentage = 0; percentage <= 100; percentage += 10)
            {
                await Report(ReprogramState.Reprogram, percentage);
            }
            simulated.FirmwareImage = fileData;
            await Report(ReprogramState.Cleanup, 100);
            await Report(ReprogramState.Rebooting, 100);
            await Report(ReprogramState.Disconnecting, 100);
            await Report(ReprogramState.Complete, 100);
            return true;
        }

        private async Task Report(ReprogramState state, int percentage)
        {
            ReprogramStatusUpdate?.Invoke(this, new ReprogramEventArgs { CurrentState = state, PercentageComplete = percentage });
            await Task.Delay(STEP_DELAY_MS);
        }
    }
}
