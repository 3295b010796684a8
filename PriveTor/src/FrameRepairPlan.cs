/*
 * Holds a repair plan for a numbered panorama frame sequence. The frame indexes are split into
 * kept, stitch and render arrays, alongside file naming, image size and the base file number.
 * Describe turns the plan into a multi-line Chinese summary for the user to confirm, and it reads
 * render, stitch and kept as non-null arrays.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

sealed class FrameRepairPlan {
    public string source { get; set; }
    public string source_sha256 { get; set; }
    public string project { get; set; }
    public string output_root { get; set; }
    public string slices_root { get; set; }
    public string prefix { get; set; }
    public string suffix { get; set; }
    public string extension { get; set; }
    public int padding { get; set; }
    public int width { get; set; }
    public int height { get; set; }
    public int total { get; set; }
    public int @base { get; set; }
    public int slices_per_frame { get; set; }
    public long first_write_ns { get; set; }
    public long last_write_ns { get; set; }
    public int[] kept { get; set; }
    public int[] stitch { get; set; }
    public int[] render { get; set; }

    public string Describe() {
        var text = new StringBuilder()
            .AppendLine("需 UE 补渲染  " + render.Length + " 张")
            .AppendLine("用已有切片拼接  " + stitch.Length + " 张")
            .AppendLine("复用已有成品  " + kept.Length + " 张")
            .AppendLine("补齐后的全景总数  " + total + " 张");
        if (render.Length > 0) {
            // At most 12 render indexes are listed, each shown as its 1-based position and its
            // file number @base + index. With @base 100 and index 4 the item reads 第 5 张（文件编号
            // 104）, and 等 is appended when more than 12 exist.
            var items = string.Join("、", render.Take(12).Select(index => "第 " + (index + 1) + " 张（文件编号 " + (@base + index) + "）"));
            text.AppendLine().AppendLine("补渲染位置  " + items + (render.Length > 12 ? " 等" : ""));
            text.AppendLine("UE 会沿原镜头推进时间线，到指定帧才采集画面。");
        }
        return text.AppendLine().AppendLine("修复输出  " + Path.Combine(output_root, "SelvefenRepair"))
            .AppendLine("请保存并关闭此 UE 工程，再确认开始。")
            .ToString();
    }
}
