/*
 * Windows Forms front end and command-line entry point for an installer that hands all real work
 * to Engine. With no arguments, Main opens the form. There the folder box is filled by Steam
 * detection or a folder picker, and Work runs inspect, install or restore and prints the outcome
 * in a read-only log. With arguments, Main runs the same Engine.Run headlessly and writes the
 * Result as JSON to a file outside the game folder, returning 0 on success and 2 on any failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PribeLio {
public sealed class InstallerForm : Form {
  TextBox folder = new TextBox();
  TextBox log = new TextBox();
  List<Button> buttons = new List<Button>();
  public InstallerForm() {
    Text = "Memoria 한글패치 v1.0 · MELNONEX";
    ClientSize = new Size(690, 390);
    StartPosition = FormStartPosition.CenterScreen;
    // Copying Size after ClientSize is set stops the window shrinking below the fixed pixel
    // layout.
    MinimumSize = Size;
    var title = new Label { Text = "Memoria 한글패치 · 제작자 MELNONEX", Location = new Point(18, 16), AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 13, FontStyle.Bold) }; Controls.Add(title);
    var warning = new Label { Text = "시험판입니다. 영어(EN)를 선택해 사용하세요. 일부 스토리 영상 자막은 미적용이며, 전체 화면 검수는 미완료입니다.", Location = new Point(18, 53), Size = new Size(650, 42) }; Controls.Add(warning);
    folder.SetBounds(18, 102, 650, 26); Controls.Add(folder);
    var labels = new[] { "Steam 자동탐지", "게임 폴더 선택", "검사", "설치", "원복" };
    // Buttons sit 131 pixels apart, and list order matters: the handlers below bind indexes 0 to 4
    // to these labels in order.
    for (int i = 0; i < labels.Length; i++) { var b = new Button { Text = labels[i], Location = new Point(18 + i * 131, 142), Size = new Size(123, 34) }; buttons.Add(b); Controls.Add(b); }
    // An empty result from DetectSteam means nothing was found, so the box is left blank and a
    // hint is shown instead.
    buttons[0].Click += (s, e) => { try { folder.Text = Engine.DetectSteam(); if (folder.Text.Length == 0) log.Text = "Steam 게임 폴더를 찾지 못했습니다. 직접 선택해 주세요."; } catch (Exception ex) { log.Text = ex.Message; } };
    buttons[1].Click += (s, e) => { using (var d = new FolderBrowserDialog { Description = "Memoria 게임 폴더를 선택하세요." }) if (d.ShowDialog(this) == DialogResult.OK) folder.Text = d.SelectedPath; };
    buttons[2].Click += (s, e) => Work("inspect");
    buttons[3].Click += (s, e) => Work("install");
    buttons[4].Click += (s, e) => Work("restore");
    log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.SetBounds(18, 195, 650, 173); Controls.Add(log);
  }
  void Work(string action) {
    // Engine.Run runs synchronously on the UI thread, so every button is disabled until the
    // finally block re-enables them, even after an exception.
    foreach (var b in buttons) b.Enabled = false; UseWaitCursor = true;
    try { var r = Engine.Run(action, folder.Text); log.Text = r.status + Environment.NewLine + r.message + Environment.NewLine + "원본 백업: " + (r.public_backup ? "확인됨" : "없음"); }
    catch (Exception ex) { log.Text = "작업을 진행하지 못했습니다." + Environment.NewLine + ex.Message; }
    finally { UseWaitCursor = false; foreach (var b in buttons) b.Enabled = true; }
  }
}
public static class Program {
  [STAThread] public static int Main(string[] args) {
    if (args.Length == 0) { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new InstallerForm()); return 0; }
    string action = null, folder = null, result = null;
    try {
      // Arguments are read as flag and value pairs, and each flag is accepted once. A trailing
      // flag with no value, such as a lone "--action", is refused at i = 0.
      for (int i = 0; i < args.Length; i += 2) { if (i + 1 >= args.Length) throw new Refusal("명령 인자 값이 없습니다."); if (args[i] == "--action" && action == null) action = args[i+1]; else if (args[i] == "--game-root" && folder == null) folder = args[i+1]; else if (args[i] == "--result" && result == null) result = args[i+1]; else throw new Refusal("알 수 없거나 중복된 명령 인자입니다."); }
      if (String.IsNullOrEmpty(action) || String.IsNullOrEmpty(folder) || String.IsNullOrEmpty(result)) throw new Refusal("--action, --game-root, --result가 필요합니다.");
      // The JSON target must not lie under the game folder that Engine.Run operates on.
      if (Engine.Under(result, folder)) throw new Refusal("결과 JSON은 게임 폴더 밖에 저장해야 합니다.");
      Engine.NoLinks(result);
      // On failure, a REFUSED result is written only if the result path is known and outside the
      // folder. Errors while writing it are swallowed, so the exit code is still 2.
      var r = Engine.Run(action, folder); Engine.WriteJson(result, r); return 0;
    } catch (Exception ex) { try { if (!String.IsNullOrEmpty(result) && !String.IsNullOrEmpty(folder) && !Engine.Under(result, folder)) Engine.WriteJson(result, new Result { status = "REFUSED", message = ex.Message, action = action, game_root = folder }); } catch {} return 2; }
  }
}
}
