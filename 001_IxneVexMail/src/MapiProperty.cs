/*
 * Holds one parsed property value: its tag, type and raw bytes.
 */
using System;
namespace IxneVexMail
{
    internal class MapiProperty
    {
        public byte[] Data;

        public MapiPropertyType Type;

        public FieldCode Tag;
    }
}
