/*
 * Supplies the fixed company profile text for the about dialog and opens links through the system
 * shell, ignoring any failure.
 */
using System.Diagnostics;

namespace CylaLio.Svg.Branding;

/// <summary>关于 / 公司简介对话框用到的公司信息与链接打开。</summary>
public static class CompanyBranding
{
    public const string CompanyProfilePlainText =
        "CylaLio SVG 是一款矢量图形编辑器，用于绘制、编辑和导出 SVG 图形。\n\n" +
        "网站：www.company.example\n" +
        "联系邮箱：contact@company.example";

    /// <summary>用系统默认程序打开网址或邮件链接；打不开时忽略，不影响对话框。</summary>
    public static void OpenLink(string url)
    {
        try
        {
            // UseShellExecute hands the string to the system's default handler instead of
            // launching it as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // 系统没有可用的处理程序时跳过
        }
    }
}
