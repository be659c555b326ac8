/*
 * Plays WAV clips from an Assets/sounds folder beside the app through winmm PlaySoundW. Key tags
 * map to a code and then to a file, item ids map straight to a file, and amounts are turned into
 * Chinese uppercase text and spoken one character at a time. Key and item clips play
 * asynchronously, so a new clip stops the one still playing. Money clips play synchronously on a
 * background thread, so they follow one another. Nothing plays when the service is disabled, the
 * platform is not Windows, or the file is missing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using MIRARIO.Calc.Core;

namespace MIRARIO.Calc.App.Services;

/// <summary>
/// 语音播放：按键音、项目名与金额播报。
/// 依赖 Windows Media (winmm)，非 Windows 平台静默。
/// </summary>
public static class VoiceService
{
    /// <summary>语音总开关。</summary>
    public static bool Enabled { get; set; } = true;

    private static readonly string SoundDirectory = Path.Combine(AppContext.BaseDirectory, "Assets", "sounds");

    /// <summary>
    /// Values of the winmm SND_ flags; SndSync is zero, so synchronous play just means leaving out
    /// SndAsync, and SndNoDefault stops the system default sound when the file cannot be played.
    /// </summary>
    private const uint SndAsync = 0x0001;
    private const uint SndNoDefault = 0x0002;
    private const uint SndFilename = 0x00020000;
    private const uint SndSync = 0x0000;

    [DllImport("winmm.dll", EntryPoint = "PlaySoundW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(string? sound, IntPtr module, uint flags);

    public static void PlayKey(string tag)
    {
        // Both "negate" and any unknown tag map to the error code, which falls through to the
        // error clip in PlayCode.
        var code = tag switch
        {
            "print" => "P",
            "clear" => "C",
            "back" => "←",
            "equals" => "=",
            "negate" => "CUOWU",
            "0" or "1" or "2" or "3" or "4" or "5" or "6" or "7" or "8" or "9" => tag,
            "." => ".",
            "+" => "+",
            "-" => "-",
            "*" => "*",
            "/" => "/",
            "(" => "(",
            ")" => ")",
            _ => "CUOWU",
        };
        PlayCode(code);
    }

    private static void PlayCode(string code)
    {
        // Any code without its own clip, including the error code, falls back to CUOWU.WAV.
        var file = code switch
        {
            "0" => "0.WAV", "1" => "1.WAV", "2" => "2.WAV", "3" => "3.WAV", "4" => "4.WAV",
            "5" => "5.WAV", "6" => "6.WAV", "7" => "7.WAV", "8" => "8.WAV", "9" => "9.WAV",
            "." => "DIAN.WAV", "P" => "DAYIN.WAV", "C" => "QINGCHU.WAV", "←" => "TUIGE.WAV",
            "(" => "ZUOKUOHAO.WAV", ")" => "YOUKUOHAO.WAV", "+" => "JIA.WAV", "-" => "JIAN.WAV",
            "*" => "CHENGYI.WAV", "/" => "CHUYI.WAV", "=" => "DENGYU.WAV",
            _ => "CUOWU.WAV",
        };
        PlayFileAsync(file);
    }

    /// <summary>按项目 id 播报项目名。</summary>
    public static void PlayItemName(int itemId)
    {
        // Ids outside 1 to 20 give null and play nothing.
        var file = itemId switch
        {
            1 => "医疗费.WAV",
            2 => "后续治疗费.WAV",
            3 => "住院伙食补助费.WAV",
            4 => "护理费.WAV",
            5 => "误工费.WAV",
            6 => "残疾赔偿金.WAV",
            7 => "康复费.WAV",
            8 => "残疾辅助器具费.WAV",
            9 => "被抚养人生活费.WAV",
            10 => "死亡赔偿金.WAV",
            11 => "丧葬费.WAV",
            12 => "住宿费.WAV",
            13 => "交通费.WAV",
            14 => "精神损害抚慰金.WAV",
            15 => "必要的营养费.WAV",
            16 => "车辆损失费.WAV",
            17 => "施救费.WAV",
            18 => "其它财产损失费.WAV",
            19 => "交强险项目外费用.WAV",
            20 => "无损失.WAV",
            _ => null,
        };
        if (file is not null) PlayFileAsync(file);
    }

    /// <summary>按金额逐汉字同步播报（壹贰叁... 元角分整）。</summary>
    public static void PlayMoney(decimal amount)
    {
        // Enabled is checked once, before the task starts; turning it off mid-amount does not stop
        // the remaining clips.
        if (!Enabled) return;
        var upper = Money.ToChineseUpper(amount);
        // Fire-and-forget: the caller returns at once while the clips play in sequence on a pool
        // thread.
        Task.Run(() =>
        {
            foreach (var ch in upper)
            {
                var file = ch switch
                {
                    '零' => "0.WAV", '壹' => "1.WAV", '贰' => "2.WAV", '叁' => "3.WAV", '肆' => "4.WAV",
                    '伍' => "5.WAV", '陆' => "6.WAV", '柒' => "7.WAV", '捌' => "8.WAV", '玖' => "9.WAV",
                    '亿' => "YI.WAV", '万' => "WAN.WAV", '仟' => "QIAN.WAV", '佰' => "BAI.WAV", '拾' => "SHI.WAV",
                    '元' => "YUAN.WAV", '角' => "JIAO.WAV", '分' => "FEN.WAV", '整' => "ZHENG.WAV", '负' => "DIAN.WAV",
                    _ => null,
                };
                // Characters without a clip are skipped silently.
                if (file is null) continue;
                var path = Path.Combine(SoundDirectory, file);
                // Existence and platform are checked per character, so a single missing file drops
                // only that syllable.
                if (File.Exists(path) && OperatingSystem.IsWindows())
                {
                    // The synchronous call blocks this worker until the clip ends, which keeps the
                    // syllables in order.
                    PlaySound(path, IntPtr.Zero, SndFilename | SndSync | SndNoDefault);
                }
            }
        });
    }

    private static void PlayFileAsync(string fileName)
    {
        // Unlike PlayMoney, the Enabled check happens per clip here, at play time.
        if (!Enabled || !OperatingSystem.IsWindows()) return;
        var path = Path.Combine(SoundDirectory, fileName);
        if (!File.Exists(path)) return;
        PlaySound(path, IntPtr.Zero, SndFilename | SndAsync | SndNoDefault);
    }
}
