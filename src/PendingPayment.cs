/*
 * Holds one outstanding piece swap: the world, both piece indexes, the serialized escrow and its
 * flags. It is stored as a Base64 ZPackage string under Key in the player's custom data. Encode
 * and Read must keep the same field order.
 */
namespace BuildPieceSwap;

internal sealed class PendingPayment
{
    internal const string Key = "mironia.vanillabuildswap.pending.v1";
    internal string Id;
    internal long World;
    internal ZDOID Source;
    internal int From, To;
    internal string Escrow;
    internal bool FreeBuild, IgnoreStation;

    internal string Encode()
    {
        var package = new ZPackage();
        package.Write(Id); package.Write(World); package.Write(Source);
        package.Write(From); package.Write(To); package.Write(Escrow);
        package.Write(FreeBuild); package.Write(IgnoreStation);
        return package.GetBase64();
    }

    internal static PendingPayment Read(Player player)
    {
        // Returns null when the player has no stored payment.
        if (!player.m_customData.TryGetValue(Key, out var value)) return null;
        var package = new ZPackage(value);
        var pending = new PendingPayment { Id = package.ReadString(), World = package.ReadLong(), Source = package.ReadZDOID(),
            From = package.ReadInt(), To = package.ReadInt(), Escrow = package.ReadString() };
        // The two flags are read only while bytes remain, so a payload that ends after Escrow
        // leaves both false.
        if (package.GetPos() < package.Size()) pending.FreeBuild = package.ReadBool();
        if (package.GetPos() < package.Size()) pending.IgnoreStation = package.ReadBool();
        return pending;
    }
}
