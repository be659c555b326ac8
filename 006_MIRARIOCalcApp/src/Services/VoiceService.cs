/*
 * Maps calculator events (key tags, item ids, money amounts and an authorisation prompt) to WAV
 * clips under Assets/sounds and plays them through the Windows PlaySound API. On other platforms,
 * or when a clip is missing, nothing plays and no error is raised. Key and item sounds play
 * asynchronously. The money read-out and the three-beep prompt run on thread-pool tasks that play
 * clips synchronously in sequence. Enabled is checked on every path before playing starts.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MIRARIO.Calc.App.Services;

/// <summary>
/// 语音播报服务。语音文件位于 Assets/sounds/ 目录。
/// 按键音异步播放，播放新声音会截断旧声音。
/// 提示音和机打语音用 SND_SYNC 顺序播放，避免相互打断。
/// </summary>
public static class VoiceService
{
    /// <summary>
    /// PlaySound flags. SND_ASYNC returns at once and stops any sound already playing.
    /// SND_NODEFAULT suppresses the system default sound when a file can't be played. SND_FILENAME
    /// marks the string as a file path. Calls without SND_ASYNC block until the clip ends.
    /// </summary>
    private const uint SndAsync = 0x0001;
    private const uint SndNoDefault = 0x0002;
    private const uint SndFilename = 0x00020000;
    private const uint SndSync = 0x0000;

    /// <summary>
    /// Every call site checks OperatingSystem.IsWindows first, so other hosts never load winmm.dll.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "PlaySoundW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(string? sound, IntPtr module, uint flags);

    /// <summary>
    /// Clips resolve against the application's base directory, not the working directory.
    /// </summary>
    private static readonly string SoundDirectory =
        Path.Combine(AppContext.BaseDirectory, "Assets", "sounds");

    /// <summary>全局开关。默认开。</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>按键音。</summary>
    public static void PlayKey(string? tag)
    {
        // The tag becomes an intermediate code that PlayCode maps to a file; for example, "back"
        // becomes "←", which plays TUIGE.WAV. Null, unknown and "negate" tags all become CUOWU,
        // which falls to PlayCode's default CUOWU.WAV.
        var code = tag switch
        {
            "print" => "P",
            "clear" => "C",
            "back" => "←",
            "equals" => "=",
            "negate" => "CUOWU",
            "0" => "0",
            "1" => "1",
            "2" => "2",
            "3" => "3",
            "4" => "4",
            "5" => "5",
            "6" => "6",
            "7" => "7",
            "8" => "8",
            "9" => "9",
            "." => ".",
            "+" => "+",
            "-" => "-",
            "*" => "*",
            "/" => "/",
            "(" => "(",
            ")" => ")",
            _ => "CUOWU"
        };
        PlayCode(code);
    }

    /// <summary>在后台连续播放三次提示音。</summary>
    public static void PlayAuthRequest()
    {
        if (!Enabled)
        {
            return;
        }

        // Not awaited, so the caller returns immediately while the beeps play in the background.
        _ = Task.Run(async () =>
        {
            // Each pass plays the clip synchronously, blocking this pool thread until it ends,
            // then waits 950 ms. A missing file or a non-Windows host ends the loop early.
            for (var index = 0; index < 3; index++)
            {
                var path = Path.Combine(SoundDirectory, "TISHI.WAV");
                if (!File.Exists(path))
                {
                    return;
                }

                if (OperatingSystem.IsWindows())
                {
                    PlaySound(path, IntPtr.Zero, SndFilename | SndNoDefault);
                }
                else
                {
                    return;
                }

                await Task.Delay(950).ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Ids 1 through 20 each map to a spoken item name; any other id plays nothing. Playback is
    /// asynchronous, so it cuts off any sound in progress.
    /// </summary>
    public static void PlayItemName(int itemId)
    {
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
            _ => null
        };

        if (file is not null)
        {
            PlayFileAsync(file);
        }
    }

    /// <summary>
    /// 机打语音：按人民币中文大写逐字读出金额。
    /// </summary>
    public static void PlayMoney(decimal amount)
    {
        if (!Enabled)
        {
            return;
        }

        // The amount is converted before the task starts, so only the finished string is handed to
        // the background.
        var upper = MIRARIO.Calc.Core.Money.ToChineseUpper(amount);
        _ = Task.Run(() =>
        {
            // Each character selects one clip, and characters without a mapping are skipped. For
            // "壹佰元整" the clips are 1.WAV, BAI.WAV, YUAN.WAV and ZHENG.WAV, each played to its end
            // before the next.
            foreach (var ch in upper)
            {
                var file = ch switch
                {
                    '零' => "0.WAV",
                    '壹' => "1.WAV",
                    '贰' => "2.WAV",
                    '叁' => "3.WAV",
                    '肆' => "4.WAV",
                    '伍' => "5.WAV",
                    '陆' => "6.WAV",
                    '柒' => "7.WAV",
                    '捌' => "8.WAV",
                    '玖' => "9.WAV",
                    '亿' => "YI.WAV",
                    '万' => "WAN.WAV",
                    '仟' => "QIAN.WAV",
                    '佰' => "BAI.WAV",
                    '拾' => "SHI.WAV",
                    '元' => "YUAN.WAV",
                    '角' => "JIAO.WAV",
                    '分' => "FEN.WAV",
                    '整' => "ZHENG.WAV",
                    '负' => "DIAN.WAV",
                    _ => null
                };

                if (file is not null)
                {
                    var path = Path.Combine(SoundDirectory, file);
                    // A missing clip skips only that character; the loop continues with the rest.
                    if (File.Exists(path) && OperatingSystem.IsWindows())
                    {
                        PlaySound(path, IntPtr.Zero, SndFilename | SndNoDefault);
                    }
                }
            }
        });
    }

    private static void PlayCode(string code)
    {
        var file = code switch
        {
            "0" => "0.WAV",
            "1" => "1.WAV",
            "2" => "2.WAV",
            "3" => "3.WAV",
            "4" => "4.WAV",
            "5" => "5.WAV",
            "6" => "6.WAV",
            "7" => "7.WAV",
            "8" => "8.WAV",
            "9" => "9.WAV",
            "." => "DIAN.WAV",
            "P" => "DAYIN.WAV",
            "C" => "QINGCHU.WAV",
            "←" => "TUIGE.WAV",
            "(" => "ZUOKUOHAO.WAV",
            ")" => "YOUKUOHAO.WAV",
            "+" => "JIA.WAV",
            "-" => "JIAN.WAV",
            "*" => "CHENGYI.WAV",
            "/" => "CHUYI.WAV",
            "=" => "DENGYU.WAV",
            _ => "CUOWU.WAV"
        };
        PlayFileAsync(file);
    }

    private static void PlayFileAsync(string fileName)
    {
        // Enabled is enforced here, so key and item sounds obey the switch even though PlayKey and
        // PlayItemName don't test it.
        if (!Enabled || !OperatingSystem.IsWindows())
        {
            return;
        }

        var path = Path.Combine(SoundDirectory, fileName);
        // A missing file returns quietly rather than throwing.
        if (!File.Exists(path))
        {
            return;
        }

        PlaySound(path, IntPtr.Zero, SndAsync | SndNoDefault | SndFilename);
    }
}
