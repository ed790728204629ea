/*
 * Holds two sound alert switches and the name of the sound; both switches start false.
 */
namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config
{
    public class Sound
    {
        //Звуковая сигнализация только первого в зале заказа
        public bool SoundFirstEnabled { get; set; }

        //Звуковая сигнализация для всех заказов 
        public bool SoundAllEnabled { get; set; }

        public string SoundName { get; set; }
       
    }
}
