/*
 * Window for editing the results template text by hand. Load fills the editor with the given
 * template, or the built-in default when it is blank, and keeps that text as the baseline that
 * OnTemplateChanged compares against to report unsaved edits. Reset only swaps the default into
 * the editor. Save rejects whitespace-only text, writes through ResultsTemplateStore, sets
 * TemplateText and closes with true. Cancel and Escape close with false and leave TemplateText
 * empty, so Load should run after construction and before the window is shown.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MIRARIO.Calc.App.Features.Documents;

namespace MIRARIO.Calc.App
{
    /// <summary>
    /// "修改内容模板"窗口：把模板文件原文放进编辑框，用户按方括号占位符语法改写。
    /// 设计原则：所见即所得的格式才是正确的 —— 换行、空格、标题前缀全部原样保存，绝不在保存时
    /// 偷偷改写用户的排版；恢复按钮载入的是出厂模板，清楚注明"保存后才生效"。
    /// </summary>
    public partial class ResultsTemplateWindow : Window
    {
        /// <summary>
        /// 用户点"保存模板"后返回的模板文本；若点了取消/关闭/恢复初始模板而未保存，为空串 —— 调用方据此判断"是否真改了"。
        /// </summary>
        public string TemplateText { get; private set; } = string.Empty;

        /// <summary>打开时的模板原文，用于提示"是否已有未保存修改"。</summary>
        private string _baseline = string.Empty;

        public ResultsTemplateWindow()
        {
            InitializeComponent();
        }

        /// <summary>把当前模板放进编辑框；模板为空时载入初始模板。</summary>
        public void Load(string template)
        {
            // A null, empty or whitespace-only template falls back to the same default text that
            // OnResetTemplate loads.
            _baseline = string.IsNullOrWhiteSpace(template)
                ? "# 交通事故损害赔偿计算结果\n\n## 一、当事人基本信息\n[jbxx]\n\n## 二、损害赔偿项目及费用\n[pcxm]\n\n## 三、各方损失分担情况\n[ssfd]\n\n## 四、各方最终收支情况\n[zzsz]\n\n## 五、相关提示、说明\n交强险的赔偿义务人为各被保险车辆的保险人，但被保险人或投保人在征得保险人同意之后可以先予以赔偿，事后向保险人索赔；机动车未参加第三者责任强制保险的，原则上应由机动车所有人或者管理人在相当于相应的强制保险责任限额范围内予以赔偿；本软件的算法是基于严格的权利义务关系，在实际操作中，如果满足交强险无责代赔、互碰自赔等前提条件，可考虑选择更加简便的结算方式。\n免责声明：由于交通事故形态的多样性，并非每一起交通事故的赔偿都适合用本软件进行计算，在用软件进行计算之前，请确定各方的互赔关系是否存在。本着科学、严谨的态度，建议各位对本软件的计算结果只作参考。\n--region-------------------说明--------------------------\n\n    1.请不要修改方括号里的内容；\n    2.标题行用「## 」开头，**这样写**是加粗；\n    3.四段数据分别由 [jbxx] 当事人基本信息、[pcxm] 赔偿项目、[ssfd] 损失分担、[zzsz] 最终收支 生成，删掉某个占位符就不输出那段；\n    4.想加自己的固定段落，直接写在两行占位符之间即可；\n    5.本行及以下内容（region 之后）只是说明，不会出现在结果里；\n    6.改乱了可以点「恢复初始模板」。\n--endregion----------------说明--------------------------\n"
                : template;
            // _baseline is assigned first, so a change notification raised by this assignment
            // compares equal and reports the template as unmodified.
            TemplateEditor.Text = _baseline;
            StatusText.Text = "模板文件：" + ResultsTemplateStore.FilePath;
            FooterText.Text = "修改只在点「保存模板」后生效；保存后结果窗口会立即按新模板重排。";
        }

        private void OnTemplateChanged(object? sender, TextChangedEventArgs e)
        {
            var now = TemplateEditor.Text ?? string.Empty;
            // The ordinal comparison is exact, so a change to a single space or line break counts
            // as an edit.
            var changed = !string.Equals(now, _baseline, StringComparison.Ordinal);
            // The count is the number of '\n'-separated pieces. For example, "a\nb\n" gives 3, so
            // a trailing newline adds one, and empty text gives 0.
            var lines = now.Length == 0 ? 0 : now.Split('\n').Length;
            FooterText.Text = changed
                ? $"已编辑 {lines} 行，尚未保存。"
                : "模板未修改。";
        }

        private void OnResetTemplate(object? sender, RoutedEventArgs e)
        {
            TemplateEditor.Text = "# 交通事故损害赔偿计算结果\n\n## 一、当事人基本信息\n[jbxx]\n\n## 二、损害赔偿项目及费用\n[pcxm]\n\n## 三、各方损失分担情况\n[ssfd]\n\n## 四、各方最终收支情况\n[zzsz]\n\n## 五、相关提示、说明\n交强险的赔偿义务人为各被保险车辆的保险人，但被保险人或投保人在征得保险人同意之后可以先予以赔偿，事后向保险人索赔；机动车未参加第三者责任强制保险的，原则上应由机动车所有人或者管理人在相当于相应的强制保险责任限额范围内予以赔偿；本软件的算法是基于严格的权利义务关系，在实际操作中，如果满足交强险无责代赔、互碰自赔等前提条件，可考虑选择更加简便的结算方式。\n免责声明：由于交通事故形态的多样性，并非每一起交通事故的赔偿都适合用本软件进行计算，在用软件进行计算之前，请确定各方的互赔关系是否存在。本着科学、严谨的态度，建议各位对本软件的计算结果只作参考。\n--region-------------------说明--------------------------\n\n    1.请不要修改方括号里的内容；\n    2.标题行用「## 」开头，**这样写**是加粗；\n    3.四段数据分别由 [jbxx] 当事人基本信息、[pcxm] 赔偿项目、[ssfd] 损失分担、[zzsz] 最终收支 生成，删掉某个占位符就不输出那段；\n    4.想加自己的固定段落，直接写在两行占位符之间即可；\n    5.本行及以下内容（region 之后）只是说明，不会出现在结果里；\n    6.改乱了可以点「恢复初始模板」。\n--endregion----------------说明--------------------------\n";
            // The baseline is left unchanged, so the reset text only becomes the stored template
            // if the user saves afterwards.
            FooterText.Text = "已载入初始模板；点「保存模板」才会覆盖现有模板。";
        }

        private void OnSave(object? sender, RoutedEventArgs e)
        {
            var text = TemplateEditor.Text ?? string.Empty;
            // 空白模板没有意义（也无法触发任何数据段），拒绝而不是保存一个空文件
            if (string.IsNullOrWhiteSpace(text))
            {
                FooterText.Text = "模板不能为空。";
                return;
            }
            try
            {
                // If Save throws, TemplateText is not set and the window stays open with the error
                // shown below.
                ResultsTemplateStore.Save(text);
                // TemplateText is set before closing so the caller can read it once the dialog
                // returns true.
                TemplateText = text;
                Close(true);
            }
            catch (Exception ex)
            {
                FooterText.Text = "保存失败：" + ex.Message;
            }
        }

        private void OnCancel(object? sender, RoutedEventArgs e)
        {
            Close(false);
        }

        // ----- 自绘标题栏拖动 -----

        private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts a window drag; other buttons are ignored.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void OnWindowKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Marking Escape handled stops further processing of the key before the window
                // closes without saving.
                e.Handled = true;
                Close(false);
            }
        }
    }
}
