/*
 * Contract for starting and stopping a sound; it is disposable.
 */
using System;

namespace FrontLightning.Common.Services.Interfaces;

public interface ISoundPlayerService: IDisposable
{
    void PlaySound();
    
    void StopSound();
}
