/*
 * Relays ticks from an Avalonia DispatcherTimer to TickHandler subscribers on the UI thread. The
 * timer starts in the constructor with a 50 ms interval and runs until Stop is called.
 */
using System;
using Avalonia.Threading;
using FrontLightning.Common.Services.Interfaces;

namespace FrontLightning.Common.Services
{
    public class TimerService : ITimerService
    {
        private DispatcherTimer liveTime { get; set; }
        
        public event EventHandler TickHandler;
        
        public TimerService()
        {
            liveTime = new DispatcherTimer();
            liveTime.Interval = TimeSpan.FromMilliseconds(50);
            liveTime.Tick += LiveTimeOnTick;
            liveTime.Start();
        }

        private void LiveTimeOnTick(object sender, EventArgs e)
        {
            TickHandler?.Invoke(this, e);
        }

        public void Stop()
        {
            if (liveTime == null)
            {
                return;
            }

            liveTime.Stop();
            liveTime.Tick -= LiveTimeOnTick;
            // Setting the timer to null makes later Stop calls return at once, and the service
            // cannot be restarted.
            liveTime = null;
        }
    }
}
