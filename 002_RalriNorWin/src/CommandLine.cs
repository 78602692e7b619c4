/*
 * Reads the process arguments into static properties that startup code checks afterwards. Options
 * that take a value consume the next argument. A missing or invalid value leaves the default in
 * place. A repeated option keeps its last valid value, and flags are only ever set to true, never
 * reset.
 */
using System;
using Microsoft.UI.Xaml;
using RalriNor.Core;
using RalriNor.Core.Storage;

namespace RalriNor.Win
{
    /// <summary>
    /// 命令行参数：
    /// <list type="bullet">
    ///   <item><c>--data-dir &lt;路径&gt;</c> —— 覆盖数据目录；自动化验证必须配合使用，否则会动到真实数据。</item>
    ///   <item><c>--open &lt;路径&gt;</c> —— 启动后直接打开库内某节点（条目/文件夹）。</item>
    /// </list>
    /// 未知参数一律忽略（WinUI 运行时自身也会带若干参数）。
    /// </summary>
    public static class CommandLine
    {
        /// <summary>启动时要直接打开的节点路径，形如 <c>/树库/工作账号</c>；空串表示不指定。</summary>
        public static string Open { get; private set; } = "";
        /// <summary>--oobe &lt;值&gt;：首次使用流程参数；空串表示不指定。</summary>
        public static string Oobe { get; private set; } = "";
        /// <summary>--demo：启动时直接种入演示数据并解锁（视觉布局巡检用）。</summary>
        public static bool Demo { get; private set; }
        /// <summary>--demo-register：配合 --demo，停留在账户注册页（巡检新建账户流程用）。</summary>
        public static bool DemoRegister { get; private set; }
        /// <summary>--trash-walk：配合 --demo，seed 改为"只有回收站"的数据集（巡检空库形态用）。</summary>
        public static bool TrashWalk { get; private set; }
        /// <summary>--watch N：驻留秒数；0=不指定。</summary>
        public static int WatchSec { get; private set; }
        /// <summary>--cruise：配合 --demo，解锁后自动巡航回归。</summary>
        public static bool Cruise { get; private set; }
        /// <summary>--iconfilm：配合 --demo，解锁后巡航并逐格截"图标选择弹窗"的帧。</summary>
        public static bool IconFilm { get; private set; }
        /// <summary>--compact：配合 --demo/--cruise，巡航前把窗口压到最小尺寸。</summary>
        public static bool Compact { get; private set; }
        /// <summary>--slowmo：--cruise 切页额外驻留，便于截到切换动效的动画态。</summary>
        public static bool SlowMo { get; private set; }

        /// <summary>启动后截图的输出路径。</summary>
        public static string ShotOut { get; private set; } = "";
        /// <summary>截图目标尺寸（逻辑像素）。</summary>
        public static int ShotW { get; private set; } = 1120;
        /// <summary>
        /// Height used for screenshots; `--h` overrides it with a positive integer.
        /// </summary>
        public static int ShotH { get; private set; } = 760;
        /// <summary>--quit：置托管退出信号并立即退出（退出相关验证辅助）。</summary>
        public static bool Quit { get; private set; }
        /// <summary>--background：以后台方式启动（不弹出主窗口）。</summary>
        public static bool Background { get; private set; }
        /// <summary>--vtree &lt;路径&gt;：启动后 dump 当前窗口可视 UIA 树到该文件。</summary>
        public static string VTreeOut { get; private set; } = "";
        /// <summary>--navlog &lt;路径&gt;：验证模式的导航日志文件。</summary>
        public static string NavLog { get; private set; } = "";

        public static void Apply()
        {
            var args = Environment.GetCommandLineArgs();
            // Starts at 1 because index 0 of `Environment.GetCommandLineArgs` is the executable
            // path.
            for (int i = 1; i < args.Length; i++)
            {
                // Matching is exact and case-sensitive. Anything else, including forms like
                // `--demo=1` or `--DEMO`, falls through and is ignored.
                switch (args[i])
                {
                    case "--quit": Quit = true; break;
                    case "--data-dir":
                        // The override is applied during parsing, not deferred. A trailing
                        // `--data-dir` with no value has no effect.
                        if (i + 1 < args.Length) DataPaths.Override(args[++i]);
                        break;
                    case "--demo": Demo = true; break;
                    // `--demo-register` implies `--demo`, so it works without also passing
                    // `--demo`.
                    case "--demo-register": Demo = true; DemoRegister = true; break;
                    case "--trash-walk": TrashWalk = true; break;
                    case "--open":
                        // The next argument is taken verbatim, even when it looks like an option.
                        // For example, `--open --demo` sets `Open` to "--demo" and does not enable
                        // demo mode.
                        if (i + 1 < args.Length) Open = args[++i];
                        break;
                    case "--oobe":
                        if (i + 1 < args.Length) Oobe = args[++i];
                        break;
                    case "--watch":
                        // `++i` runs before the parse, so a bad value is still consumed. `--watch
                        // abc` skips "abc", and `--watch 0` leaves `WatchSec` at 0.
                        if (i + 1 < args.Length && int.TryParse(args[++i], out int w) && w > 0) WatchSec = w;
                        break;
                    case "--cruise": Cruise = true; break;
                    case "--iconfilm": IconFilm = true; break;
                    case "--compact": Compact = true; break;
                    case "--slowmo": SlowMo = true; break;
                    case "--background": Background = true; break;
                    case "--vtree":
                        if (i + 1 < args.Length) VTreeOut = args[++i];
                        break;
                    case "--navlog":
                        if (i + 1 < args.Length) NavLog = args[++i];
                        break;
                    case "--shot":
                        if (i + 1 < args.Length) ShotOut = args[++i];
                        break;
                    case "--w":
                        // The same consume-then-validate rule applies here. `--w 1440` sets 1440,
                        // while `--w -5` is consumed but leaves 1120.
                        if (i + 1 < args.Length && int.TryParse(args[++i], out int sw) && sw > 0) ShotW = sw;
                        break;
                    case "--h":
                        if (i + 1 < args.Length && int.TryParse(args[++i], out int h) && h > 0) ShotH = h;
                        break;
                }
            }
        }
    }
}
