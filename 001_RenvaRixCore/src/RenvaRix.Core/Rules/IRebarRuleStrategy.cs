/*
 * Declares five bar zone kinds: bottom tension, top tension, compression, link and distribution.
 */
namespace RenvaRix.Core.Rules
{
    public enum BarZoneType
    {
        BottomTension,
        TopTension,
        Compression,
        Link,
        Distribution
    }
}
