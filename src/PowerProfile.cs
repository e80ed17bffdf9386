/*
 * Wraps the driver's power-limit tool for one GPU: the constructor parses wattage strings, Target
 * turns a percentage of the rated baseline into watts, and Apply sets that limit and reads it
 * back. The first Apply records the starting limit in original, later calls compare the driver's
 * value with last to catch outside changes, and Restore writes original back and clears both.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Globalization;
internal sealed class PowerProfile {
    public readonly string Uuid;
    public readonly int Baseline;
    public readonly int Minimum;
    public readonly int Maximum;
    int? original;
    int? last;
    public int Current { get; private set; }
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    static int Watts(string text) {
        double value;
        // Unparseable, zero, negative or NaN text becomes 0, which Target treats as an unavailable
        // range.
        if (!double.TryParse(text, NumberStyles.Float, Invariant, out value) || !(value > 0)) return 0;
        return (int)Math.Round(value);
    }
    public PowerProfile(string id, string current, string rated, string minimum, string maximum) {
        Uuid = id; Current = Watts(current); Baseline = Watts(rated); Minimum = Watts(minimum); Maximum = Watts(maximum);
    }
    public int Target(int percent) {
        // -1 means keep the driver's setting: the recorded original, else the parsed current
        // limit.
        if (percent == -1) return original ?? Current;
        if (percent < 1 || percent > 100) throw new ArgumentException("请输入 1 至 100 的整数百分比。");
        if (Baseline == 0 || Minimum <= 0 || Maximum <= 0 || Current == 0) throw new ArgumentException("驱动未提供功耗范围，请选择使用驱动设置。");
        // Example: baseline 215 W at 50% gives 107.5, rounded away from zero to 108 W.
        var target = (int)Math.Round(Baseline * percent / 100.0, MidpointRounding.AwayFromZero);
        if (target < Minimum) throw new ArgumentException("显卡最低支持 " + Minimum + " W，请提高百分比。");
        if (target > Maximum) throw new ArgumentException("目标超过驱动允许的最高功耗。");
        return target;
    }
    string Smi(string args) {
        string path = Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");
        using (var process = Process.Start(new ProcessStartInfo(path, "-i \"" + (Uuid ?? "").Replace("\"", "") + "\" " + args) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        })) {
            // Waits at most three seconds, then kills the process.
            if (!process.WaitForExit(3000)) { process.Kill(); throw new IOException("显卡驱动响应超时。"); }
            if (process.ExitCode != 0) throw new IOException("驱动未接受功耗设置。请检查显卡是否支持调整，或以管理员身份启动矿工。");
            return process.StandardOutput.ReadToEnd().Trim();
        }
    }
    int Read() {
        return (int)Math.Round(double.Parse(Smi("--query-gpu=power.limit --format=csv,noheader,nounits"), Invariant));
    }
    public void Apply(int percent) {
        var target = Target(percent);
        if (target == 0) return;
        var current = Read();
        // After the first Apply, a reading other than the last value set means another program
        // changed the limit.
        if (original.HasValue && (current != last)) throw new IOException("其他程序已修改功耗上限，请停止后重新打开矿工。");
        // On a first call with -1, the live reading replaces the parsed value, so nothing is
        // written.
        if (!original.HasValue && percent == -1) target = current;
        if (current != target) {
            Smi("-pl " + target.ToString(Invariant));
            if (!original.HasValue) original = current;
            last = target;
            if (Read() != target) throw new IOException("驱动回读的瓦数与设置不一致。");
        }
        if (!original.HasValue) original = current;
        last = Current = target;
    }
    public void Restore() {
        try {
            // Writes only when a change was made and the driver still holds it.
            if (original.HasValue && last != original && Read() == last) {
                Smi("-pl " + original.Value.ToString(Invariant));
                Current = Read();
            }
        } finally { original = last = null; }
    }
}
