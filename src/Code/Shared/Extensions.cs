/*
 * Helpers that put Unity vectors onto LiteNetLib writers as consecutive floats and read them back,
 * plus a way to move a CharacterController by its transform.
 */
using LiteNetLib.Utils;
using UnityEngine;

namespace Code.Shared
{
    public static class Extensions
    {
        public static void Put(this NetDataWriter writer, Vector2 vector)
        {
            // Components go out in x, y order, and GetVector2 reads them back in that same order.
            writer.Put(vector.x);
            writer.Put(vector.y);
        }

        public static Vector2 GetVector2(this NetDataReader reader)
        {
            Vector2 vector;
            vector.x = reader.GetFloat();
            vector.y = reader.GetFloat();
            return vector;
        }

        public static void Put(this NetDataWriter writer, Vector3 vector)
        {
            writer.Put(vector.x);
            writer.Put(vector.y);
            writer.Put(vector.z);
        }

        /// <summary>
        /// Reads three floats in the x, y, z order that the Vector3 Put writes them.
        /// </summary>
        public static Vector3 GetVector3(this NetDataReader reader)
        {
            Vector3 vector;
            vector.x = reader.GetFloat();
            vector.y = reader.GetFloat();
            vector.z = reader.GetFloat();
            return vector;
        }

        /// <summary>
        /// An enabled CharacterController overrides direct transform writes, so it is switched off
        /// for the move and then switched back on.
        /// </summary>
        public static void SetPosition(this CharacterController controller, Vector3 position)
        {
            controller.enabled = false;
            controller.gameObject.transform.position = position;
            controller.enabled = true;
        }
    }
}
