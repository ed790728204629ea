/*
 * Contract for a timer that raises TickHandler until Stop is called.
 */
using System;

namespace FrontLightning.Common.Services.Interfaces;

public interface ITimerService
{
    event EventHandler TickHandler;

    void Stop();
}
