namespace IxriRa.Kasa.Core.Rpc;

/// <summary>Kullanıcıya gösterilecek iş kuralı hatası (HTTP 400).</summary>
public class IslemHatasi(string mesaj) : Exception(mesaj);

/// <summary>Yetkisiz işlem (HTTP 403).</summary>
public class YetkiHatasi(string mesaj) : Exception(mesaj);

/// <summary>Oturum yok ya da süresi doldu (HTTP 401).</summary>
public class OturumHatasi(string mesaj) : Exception(mesaj);

/// <summary>İstemci sunucuya ulaşamadı (ağ hatası ya da zaman aşımı).</summary>
public class BaglantiHatasi(string mesaj, Exception? ic) : Exception(mesaj, ic);

/// <summary>Sunucuda beklenmeyen hata (HTTP 5xx).</summary>
public class SunucuHatasi(string mesaj) : Exception(mesaj);
