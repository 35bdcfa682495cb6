/*
 * Static definition of the authentication GATT service: its id and name, plus typed access to two
 * characteristics, one written as raw bytes and one read as an AuthenticationStatus byte.
 */
using System;
using Zalrevel.Ble.Attributes;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Ble.Constants.Enums;

namespace Zalrevel.Ble.ServiceDefinitions
{
    /// <summary>
    /// The key is written to Authenticate; AuthenticationStatus then reads Success.
    /// </summary>
    [ServiceDefinition]
    public static class AuthenticationServiceDefinition
    {
        public const string Name = "Authentication Service";
        public static readonly Guid Id = Guid.Parse("5a4c0200-7c1d-4e8b-9c3a-2f60d1b3a5e4");

        /// <summary>
        /// T is byte[], so WriteAsync sends the array unchanged through the default conversion
        /// case.
        /// </summary>
        public static readonly CharacteristicAccessService<byte[]> Authenticate = new("5a4c0201-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Authenticate");
        public static readonly CharacteristicAccessService<AuthenticationStatus> AuthenticationStatus = new("5a4c0202-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Authentication Status");
    }
}
