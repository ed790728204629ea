/*
 * Park request from the screen; SendAction forwards only its Id as the park input's button id, and
 * Number is not sent.
 */
using FrontLightning.Common.Enums;
using KVS.Models.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Constants;

namespace KVS.Models
{
    public class ParkInfo : IParkInfo
    {
        public InputType Type { get; set; }
        public IdOperations Id { get; set; }
        public string Number { get; set; }
    }
}
