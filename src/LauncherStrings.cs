/*
 * Holds the launcher's user-facing messages in five languages and looks them up by message key and
 * language code. Each lookup first normalizes the language through
 * LauncherService.NormalizeLanguage, then maps the result to a fixed column position in the
 * message table, so the column order and the Index switch must stay in step. T returns a raw
 * template, and Format fills its numbered placeholders. DisplayLabel gives the name shown for a
 * language, and its fallback matches the fallback column used by Index. The tables are read-only
 * after static initialization, so lookups share no changing state.
 */
using System;
using System.Collections.Generic;

namespace FO3Launcher;

/// <summary>Launcher UI strings.</summary>
internal static class LauncherStrings
{
    /// <summary>
    /// Message table keyed by message id, compared ordinally, so keys are case-sensitive and
    /// "Ready" would not find "ready". Every row must hold exactly five strings in the order
    /// English, Vietnamese, Thai, Indonesian, Malay, because Index returns positions 0 to 4 in that
    /// order and a shorter row would throw IndexOutOfRangeException. Entries with {0} or {1} are
    /// meant for Format. Their placeholder count has to match what callers pass, and it must be the
    /// same in all five columns. A new key needs all five translations added together.
    /// </summary>
    private static readonly Dictionary<string, string[]> Map = new(StringComparer.Ordinal)
    {
        ["ready"] = new[] { "Ready to play", "Sẵn sàng chơi", "พร้อมเล่น", "Siap bermain", "Sedia untuk bermain" },
        ["ready_ver"] = new[] { "Ready to play (v{0})", "Sẵn sàng chơi (v{0})", "พร้อมเล่น (v{0})", "Siap bermain (v{0})", "Sedia untuk bermain (v{0})" },
        ["signing"] = new[] { "Signing in to game-portal.example…", "Đang đăng nhập game-portal.example…", "กำลังเข้าสู่ระบบ game-portal.example…", "Masuk ke game-portal.example…", "Sedang log masuk ke game-portal.example…" },
        ["login_fail"] = new[] { "Login failed", "Đăng nhập thất bại", "เข้าสู่ระบบไม่สำเร็จ", "Login gagal", "Log masuk gagal" },
        ["login_bad"] = new[] { "Login failed.", "Đăng nhập thất bại.", "เข้าสู่ระบบไม่สำเร็จ", "Login gagal.", "Log masuk gagal." },
        ["need_user"] = new[] { "Enter username and password.", "Nhập tên đăng nhập và mật khẩu.", "กรอกชื่อผู้ใช้และรหัสผ่าน", "Isi username dan password.", "Isi nama pengguna dan kata laluan." },
        ["files_ok"] = new[] { "Files OK — ready to play", "File ổn — sẵn sàng chơi", "ไฟล์พร้อม — พร้อมเล่น", "File OK — siap bermain", "Fail OK — sedia bermain" },
        ["wait_update"] = new[] { "Wait until the update finishes.", "Hãy đợi cập nhật hoàn tất.", "รอให้อัปเดตเสร็จก่อน", "Tunggu update selesai dulu.", "Tunggu kemas kini selesai dahulu." },
        ["downloading_pack"] = new[] { "Downloading {0}…", "Đang tải {0}…", "กำลังดาวน์โหลด {0}…", "Mengunduh {0}…", "Memuat turun {0}…" },
        ["pack_invalid"] = new[] { "{0} is invalid after download.", "{0} không hợp lệ sau khi tải.", "{0} ไม่ถูกต้องหลังดาวน์โหลด", "{0} tidak valid setelah unduh.", "{0} tidak sah selepas muat turun." },
        ["pack_fail"] = new[] { "Failed to download {0}: {1}", "Không tải được {0}: {1}", "ดาวน์โหลด {0} ไม่สำเร็จ: {1}", "Gagal unduh {0}: {1}", "Gagal muat turun {0}: {1}" },
        ["pack_untrusted"] = new[] { "{0} failed verification and was not installed.", "{0} không qua kiểm tra và không được cài.", "{0} ไม่ผ่านการตรวจสอบ จึงไม่ได้ติดตั้ง", "{0} gagal verifikasi dan tidak dipasang.", "{0} gagal pengesahan dan tidak dipasang." },
        ["session_required"] = new[] { "Login did not return a valid session. Try again.", "Đăng nhập không trả về phiên hợp lệ. Thử lại.", "การเข้าสู่ระบบไม่ได้คืนเซสชันที่ใช้ได้ ลองอีกครั้ง", "Login tidak mengembalikan sesi yang valid. Coba lagi.", "Log masuk tidak memulangkan sesi yang sah. Cuba lagi." },
        ["session_rejected"] = new[] { "Session was rejected. Sign in again.", "Phiên bị từ chối. Hãy đăng nhập lại.", "เซสชันถูกปฏิเสธ เข้าสู่ระบบอีกครั้ง", "Sesi ditolak. Masuk lagi.", "Sesi ditolak. Log masuk semula." },
        ["lang_ready"] = new[] { "{0} — language pack ready.", "{0} — gói ngôn ngữ đã sẵn sàng.", "{0} — แพ็กภาษาพร้อม", "{0} — paket bahasa siap.", "{0} — pek bahasa sedia." },
        ["lang_missing"] = new[] { "{0}: in-game language will not change until {1} is added.", "{0}: ngôn ngữ trong game sẽ không đổi cho đến khi có {1}.", "{0}: ภาษาในเกมจะไม่เปลี่ยนจนกว่าจะเพิ่ม {1}", "{0}: bahasa dalam game tidak berubah sampai {1} ditambahkan.", "{0}: bahasa dalam permainan tidak berubah sehingga {1} ditambah." },
        ["opening"] = new[] { "OK — opening the game as {0}", "OK — đang mở game với {0}", "OK — กำลังเปิดเกมในชื่อ {0}", "OK — membuka game sebagai {0}", "OK — membuka permainan sebagai {0}" },
        ["bind_fail"] = new[] { "Failed to bind the account to the game server (session/bind). Check the connection or antivirus blocking hosts APSEODESK172. {0}", "Không gắn được tài khoản vào máy chủ game (session/bind). Kiểm tra kết nối hoặc antivirus đang chặn hosts APSEODESK172. {0}", "ผูกบัญชีกับเซิร์ฟเวอร์เกมไม่สำเร็จ (session/bind) ตรวจการเชื่อมต่อหรือแอนติไวรัสที่บล็อก hosts APSEODESK172 {0}", "Gagal bind akun ke server game (session/bind). Cek koneksi / antivirus yang memblokir hosts APSEODESK172. {0}", "Gagal ikat akaun ke pelayan permainan (session/bind). Semak sambungan / antivirus yang menyekat hosts APSEODESK172. {0}" },
        ["timeout"] = new[] { "Server did not respond (timeout). Try again.", "Máy chủ không phản hồi (timeout). Thử lại.", "เซิร์ฟเวอร์ไม่ตอบสนอง (timeout) ลองอีกครั้ง", "Server tidak merespons (timeout). Coba lagi.", "Pelayan tidak membalas (timeout). Cuba lagi." },
        ["site_fail"] = new[] { "Could not reach game-portal.example: {0}", "Không liên hệ được game-portal.example: {0}", "ติดต่อ game-portal.example ไม่ได้: {0}", "Tidak bisa hubungi game-portal.example: {0}", "Tidak dapat hubungi game-portal.example: {0}" },
        ["update_check"] = new[] { "Checking for updates…", "Đang kiểm tra cập nhật…", "กำลังตรวจอัปเดต…", "Memeriksa update…", "Menyemak kemas kini…" },
        ["update_offline"] = new[] { "Update server unreachable — offline mode, ready to play", "Không tới được máy chủ cập nhật — chế độ ngoại tuyến, sẵn sàng chơi", "ติดต่อเซิร์ฟเวอร์อัปเดตไม่ได้ — โหมดออฟไลน์ พร้อมเล่น", "Server update tidak terjangkau — mode offline, siap main", "Pelayan kemas kini tidak dapat dihubungi — mod luar talian, sedia bermain" },
        ["update_skip"] = new[] { "Update skipped — ready to play", "Đã bỏ qua cập nhật — sẵn sàng chơi", "ข้ามอัปเดต — พร้อมเล่น", "Update dilewati — siap main", "Kemas kini dilangkau — sedia bermain" },
        ["launcher_check"] = new[] { "Checking launcher version…", "Đang kiểm tra phiên bản launcher…", "กำลังตรวจเวอร์ชัน launcher…", "Memeriksa versi launcher…", "Menyemak versi launcher…" },
        ["self_fail"] = new[] { "Launcher update failed — continuing offline", "Cập nhật launcher thất bại — tiếp tục ngoại tuyến", "อัปเดต launcher ไม่สำเร็จ — เล่นแบบออฟไลน์ต่อ", "Update launcher gagal — lanjut mode offline", "Kemas kini launcher gagal — teruskan secara luar talian" },
        ["self_ready"] = new[] { "Launcher update v{0} ready — restarting…", "Cập nhật launcher v{0} sẵn sàng — đang khởi động lại…", "อัปเดต launcher v{0} พร้อม — กำลังเริ่มใหม่…", "Update launcher v{0} siap — memulai ulang…", "Kemas kini launcher v{0} sedia — memulakan semula…" },
        ["update_prep"] = new[] { "Preparing update…", "Đang chuẩn bị cập nhật…", "กำลังเตรียมอัปเดต…", "Menyiapkan update…", "Menyediakan kemas kini…" },
        ["update_dl"] = new[] { "Downloading {0} ({1}%)...", "Đang tải {0} ({1}%)...", "กำลังดาวน์โหลด {0} ({1}%)...", "Mengunduh {0} ({1}%)...", "Memuat turun {0} ({1}%)..." },
        ["update_fail"] = new[] { "Update failed ({0} files) — try CHECK FILES again", "Cập nhật thất bại ({0} file) — hãy kiểm tra file lại", "อัปเดตไม่สำเร็จ ({0} ไฟล์) — ลองตรวจไฟล์อีกครั้ง", "Update gagal ({0} file) — coba CHECK FILES lagi", "Kemas kini gagal ({0} fail) — cuba SEMAK FAIL lagi" },
        ["update_partial"] = new[] { "Some files failed to download: {0}", "Một số file tải thất bại: {0}", "ดาวน์โหลดบางไฟล์ไม่สำเร็จ: {0}", "Sebagian file gagal diunduh: {0}", "Sebahagian fail gagal dimuat turun: {0}" },
        ["update_restart"] = new[] { "Launcher update finished — restarting…", "Cập nhật launcher xong — đang khởi động lại…", "อัปเดต launcher เสร็จ — กำลังเริ่มใหม่…", "Update launcher selesai — memulai ulang…", "Kemas kini launcher selesai — memulakan semula…" },
        ["update_err"] = new[] { "Update: {0}", "Cập nhật: {0}", "อัปเดต: {0}", "Update: {0}", "Kemas kini: {0}" },
        ["hosts_ready"] = new[] { "hosts APSEODESK172 ready (auto-setup)", "hosts APSEODESK172 đã sẵn sàng (tự thiết lập)", "hosts APSEODESK172 พร้อม (ตั้งค่าอัตโนมัติ)", "hosts APSEODESK172 siap (auto-setup)", "hosts APSEODESK172 sedia (auto-setup)" },
        ["hosts_ask"] = new[] { "Asking Administrator to write hosts…", "Đang xin Administrator ghi hosts…", "กำลังขอสิทธิ์ผู้ดูแลเพื่อเขียน hosts…", "Meminta Administrator untuk menulis hosts…", "Meminta Pentadbir menulis hosts…" },
        ["hosts_uac_still"] = new[] { "Hosts APSEODESK172 still failed after UAC. Allow the antivirus / Controlled Folder Access.", "Hosts APSEODESK172 vẫn lỗi sau UAC. Hãy cho phép antivirus / Controlled Folder Access.", "hosts APSEODESK172 ยังล้มเหลวหลัง UAC อนุญาตแอนติไวรัส / Controlled Folder Access", "Hosts APSEODESK172 masih gagal setelah UAC. Izinkan antivirus / Controlled Folder Access.", "Hosts APSEODESK172 masih gagal selepas UAC. Benarkan antivirus / Controlled Folder Access." },
        ["hosts_uac_denied"] = new[] { "UAC was declined — hosts APSEODESK172 was not written. Run FO3_Launcher.exe as Administrator.", "UAC bị từ chối — chưa ghi hosts APSEODESK172. Hãy chạy FO3_Launcher.exe với quyền Administrator.", "UAC ถูกปฏิเสธ — ยังไม่เขียน hosts APSEODESK172 ให้รัน FO3_Launcher.exe แบบผู้ดูแล", "UAC ditolak — hosts APSEODESK172 belum ditulis. Jalankan FO3_Launcher.exe sebagai Administrator.", "UAC ditolak — hosts APSEODESK172 belum ditulis. Jalankan FO3_Launcher.exe sebagai Pentadbir." },
        ["hosts_setup"] = new[] { "hosts setup: {0}", "thiết lập hosts: {0}", "ตั้งค่า hosts: {0}", "hosts setup: {0}", "persediaan hosts: {0}" },
        ["game_found"] = new[] { "fifazf.exe found", "Đã thấy fifazf.exe", "พบ fifazf.exe", "fifazf.exe ditemukan", "fifazf.exe dijumpai" },
        ["game_missing"] = new[] { "fifazf.exe was not found in the game folder", "Không thấy fifazf.exe trong thư mục game", "ไม่พบ fifazf.exe ในโฟลเดอร์เกม", "fifazf.exe TIDAK ditemukan di folder game", "fifazf.exe TIDAK dijumpai dalam folder permainan" },
        ["hosts_ok_updated"] = new[] { "hosts APSEODESK172 updated automatically", "Đã tự cập nhật hosts APSEODESK172", "อัปเดต hosts APSEODESK172 อัตโนมัติแล้ว", "hosts APSEODESK172 diperbarui otomatis", "hosts APSEODESK172 dikemas kini secara automatik" },
        ["hosts_ok_present"] = new[] { "hosts APSEODESK172 is already installed", "hosts APSEODESK172 đã được cài", "ติดตั้ง hosts APSEODESK172 แล้ว", "hosts APSEODESK172 sudah terpasang", "hosts APSEODESK172 sudah dipasang" },
        ["vps_ip_bad"] = new[] { "vps_ip in launcher_config.json is invalid.", "vps_ip trong launcher_config.json không hợp lệ.", "vps_ip ใน launcher_config.json ไม่ถูกต้อง", "vps_ip di launcher_config.json tidak valid.", "vps_ip dalam launcher_config.json tidak sah." },
        ["hosts_verify_fail"] = new[] { "Could not verify hosts APSEODESK172 after writing. Antivirus may be blocking the hosts file.", "Không kiểm tra được hosts APSEODESK172 sau khi ghi. Antivirus có thể đang chặn file hosts.", "ตรวจ hosts APSEODESK172 หลังเขียนไม่ผ่าน แอนติไวรัสอาจบล็อกไฟล์ hosts", "Gagal memverifikasi hosts APSEODESK172 setelah ditulis. Antivirus mungkin memblokir perubahan file hosts.", "Gagal sahkan hosts APSEODESK172 selepas ditulis. Antivirus mungkin menyekat fail hosts." },
        ["hosts_need_admin"] = new[] { "Cannot write the hosts file (not Administrator). The launcher will ask for UAC once to write APSEODESK172.", "Không ghi được file hosts (không phải Administrator). Launcher sẽ xin UAC một lần để ghi APSEODESK172.", "เขียนไฟล์ hosts ไม่ได้ (ไม่ใช่ผู้ดูแล) launcher จะขอ UAC ครั้งเดียวเพื่อเขียน APSEODESK172", "Tidak bisa menulis file hosts (bukan Administrator). Launcher akan meminta UAC sekali untuk menulis APSEODESK172.", "Tidak dapat menulis fail hosts (bukan Pentadbir). Launcher akan meminta UAC sekali untuk menulis APSEODESK172." },
        ["hosts_denied_av"] = new[] { "Cannot write the hosts file (access denied). Allow FO3_Launcher.exe in antivirus / Controlled Folder Access.", "Không ghi được file hosts (từ chối truy cập). Hãy cho phép FO3_Launcher.exe trong antivirus / Controlled Folder Access.", "เขียนไฟล์ hosts ไม่ได้ (ถูกปฏิเสธ) อนุญาต FO3_Launcher.exe ในแอนติไวรัส / Controlled Folder Access", "Tidak bisa menulis file hosts (akses ditolak). Izinkan FO3_Launcher.exe di antivirus / Controlled Folder Access.", "Tidak dapat menulis fail hosts (akses ditolak). Benarkan FO3_Launcher.exe dalam antivirus / Controlled Folder Access." },
        ["hosts_write_fail"] = new[] { "Failed to write hosts APSEODESK172. Antivirus / Controlled Folder Access may be blocking it. {0}", "Ghi hosts APSEODESK172 thất bại. Antivirus / Controlled Folder Access có thể đang chặn. {0}", "เขียน hosts APSEODESK172 ไม่สำเร็จ แอนติไวรัส / Controlled Folder Access อาจบล็อกอยู่ {0}", "Gagal menulis hosts APSEODESK172. Antivirus / Controlled Folder Access mungkin memblokir. {0}", "Gagal menulis hosts APSEODESK172. Antivirus / Controlled Folder Access mungkin menyekat. {0}" },
        ["ui_missing"] = new[] { "UI not found: wwwroot/index.html", "Không thấy giao diện: wwwroot/index.html", "ไม่พบ UI: wwwroot/index.html", "UI tidak ditemukan: wwwroot/index.html", "UI tidak dijumpai: wwwroot/index.html" },
        ["webview_fail"] = new[] { "WebView2 failed to start. Install 'Microsoft Edge WebView2 Runtime', or use FO3_Login.ps1.\n\n{0}", "WebView2 không khởi động. Hãy cài 'Microsoft Edge WebView2 Runtime', hoặc dùng FO3_Login.ps1.\n\n{0}", "WebView2 เริ่มไม่สำเร็จ ติดตั้ง 'Microsoft Edge WebView2 Runtime' หรือใช้ FO3_Login.ps1\n\n{0}", "WebView2 gagal diinisialisasi. Install 'Microsoft Edge WebView2 Runtime', atau pakai FO3_Login.ps1.\n\n{0}", "WebView2 gagal dimulakan. Pasang 'Microsoft Edge WebView2 Runtime', atau guna FO3_Login.ps1.\n\n{0}" },
        ["waiting_admin"] = new[] { "Waiting for Administrator…", "Đang chờ Administrator…", "กำลังรอผู้ดูแล…", "Menunggu Administrator…", "Menunggu Pentadbir…" },
    };

    /// <summary>
    /// Returns the raw template for a key in the given language, without applying placeholders. The
    /// lookup is one dictionary probe plus one array index, for example T("vie", "ready") gives
    /// column 1, "Sẵn sàng chơi".
    /// </summary>
    public static string T(string lang, string key)
    {
        // An unknown key does not throw: the key text itself comes back, so a missing entry shows
        // up as its id on screen (for example "no_such_key") instead of crashing the UI.
        if (!Map.TryGetValue(key, out var row))
            return key;
        // The language choice never fails: any code that does not normalize to eng, vie, tha or
        // msa lands on column 3 through Index's fallback arm.
        return row[Index(lang)];
    }

    /// <summary>
    /// Looks up the template through T and fills its numbered placeholders with args. For example,
    /// Format("eng", "update_dl", "data.big", 42) yields "Downloading data.big (42%)...".
    /// </summary>
    public static string Format(string lang, string key, params object[] args)
    {
        // Because T falls back to the key, an unknown key is used as the format string itself. It
        // is returned unchanged unless it happens to contain braces.
        var tpl = T(lang, key);
        // string.Format throws FormatException when the template names a placeholder index that
        // args does not supply. A key like "pack_fail" therefore needs two arguments. Extra
        // arguments are ignored.
        return string.Format(tpl, args);
    }

    /// <summary>
    /// Name shown for a language in its own script. The four explicit codes match the ones Index
    /// handles. Everything else, including unrecognized input, shows "Bahasa Indonesia", which
    /// agrees with Index sending the same input to column 3, the Indonesian translations.
    /// </summary>
    public static string DisplayLabel(string lang) => LauncherService.NormalizeLanguage(lang) switch
    {
        "eng" => "English",
        "vie" => "Tiếng Việt",
        "tha" => "ไทย",
        "msa" => "Bahasa Melayu",
        _ => "Bahasa Indonesia",
    };

    /// <summary>
    /// Maps a normalized language code to its column in each Map row. "msa" is column 4 and the
    /// fallback is column 3, because the Indonesian translations sit before the Malay ones in every
    /// row. Reordering these numbers without reordering every row would show the wrong language.
    /// For example, an unrecognized code such as "fra", assuming normalization leaves it outside
    /// the four explicit arms, resolves to 3 and displays Indonesian text.
    /// </summary>
    private static int Index(string lang) => LauncherService.NormalizeLanguage(lang) switch
    {
        "eng" => 0,
        "vie" => 1,
        "tha" => 2,
        "msa" => 4,
        _ => 3,
    };
}
