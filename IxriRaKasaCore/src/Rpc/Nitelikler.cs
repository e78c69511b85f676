using IxriRa.Kasa.Core.Modeller;

namespace IxriRa.Kasa.Core.Rpc;

/// <summary>Servis arayüzünde ya da metodunda istenen yetki; metottaki arayüzdekini ezer.</summary>
[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Method)]
public sealed class YetkiAttribute(Yetki yetki) : Attribute
{
    public Yetki Yetki { get; } = yetki;
}

/// <summary>Oturum açmadan çağrılabilen metot.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class AnonimAttribute : Attribute;
