/*
 * Carries one player's input packet over the wire, with keys sent as ints and look and aim values
 * cleaned up after reading.
 */
using LiteNetLib.Utils;
using UnityEngine;

namespace Code.Shared
{
    public class PawnInputRelayPacket : INetSerializable
    {
        public PlayerInputPacket Input;

        public void Serialize(NetDataWriter w)
        {
            w.Put((int)Input.stickyHeldKeys);
            w.Put((int)Input.clickedKeys);
            w.Put(Input.look);
            w.Put(Input.aimDistance);
            // Body lowering goes as the single byte it already is.
            w.Put(Input.bodyLowered);
        }

        public void Deserialize(NetDataReader r)
        {
            Input.stickyHeldKeys = (GameKeys)r.GetInt();
            Input.clickedKeys    = (GameKeys)r.GetInt();
            Input.look           = r.GetVector2();
            Input.aimDistance    = r.GetFloat();
            Input.bodyLowered    = r.GetByte();
            // Cleaning runs after every field is read, so non-finite look or aim values and
            // out-of-range pitch never reach the code that uses the packet.
            Input.look           = Input.GetSafeLook();
            Input.aimDistance    = Input.GetSafeAimDistance();
        }
    }
}
