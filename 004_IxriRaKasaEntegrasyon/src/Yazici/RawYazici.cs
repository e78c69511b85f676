namespace IxriRa.Kasa.Entegrasyon.Yazici;

public enum YaziciBaglantisi { Windows, Ag, Seri }

/// <summary>
/// Pc857 and Win1254 are code pages for Turkish characters; Duz means plain text.
/// </summary>
public enum EscKarakter { Pc857, Win1254, Duz }
