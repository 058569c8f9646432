/*
 * Combinable device flags; 3 selects IdReader and FpReader, 0 none.
 */
using System;

namespace TALVOTOR.Reader
{
    [Flags]
    public enum Role
    {
        UnKonw = 0,
        IdReader = 1,
        FpReader = 2,
        CameraReader = 4
    }
}
