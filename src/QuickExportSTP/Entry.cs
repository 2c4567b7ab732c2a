/*
 * Exports the objects the user picks to a new file in the saved model's folder. The file is named
 * from today's date, a three-digit sequence and the model name. The format is remembered between
 * runs in a config file and can be switched from the picker, which saves the new choice at once.
 * The export runs as a scripted Export command. Success is judged by whether a non-empty file
 * appeared, not by the script's return value alone.
 */
using System;
using System.IO;
using Rhino;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.QuickExportSTP
{
    internal static class Entry
    {
        public static void Run()
        {
            var doc = RhinoDoc.ActiveDoc;
            string currentFilePath = doc.Path;

            // The target folder comes from the model path, so an unsaved model with an empty path
            // stops here.
            if (string.IsNullOrEmpty(currentFilePath)) 
            { 
                RhinoApp.WriteLine("❌ 错误：当前文件尚未保存！请先保存一下当前的 Rhino 文件，以便脚本定位目录。"); 
                return; 
            }

            // ===== 读取用户的上次选择记忆 =====
            string configPath = AcuteIni.PathOf("RhinoQuickExportConfig.txt", null, null);
            string currentFormat = "STP"; // 默认值
            if (File.Exists(configPath))
            {
                // The config holds only the format text, trimmed and upper-cased. An empty file
                // falls back to STP, and any other text is used as the extension as it stands.
                currentFormat = File.ReadAllText(configPath).Trim().ToUpper();
                if (string.IsNullOrEmpty(currentFormat)) currentFormat = "STP";
            }
            
            // ===== 构建交互式带 Option 选择框 =====
            var go = new GetObject();
            go.SetCommandPrompt("请选择物件快速导出 (当前格式: " + currentFormat + ")");
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            
            int optSTP = go.AddOption("STP");
            int optDXF = go.AddOption("DXF");
            int optIGES = go.AddOption("IGS");
            int optOBJ = go.AddOption("OBJ");
            
            Rhino.Input.GetResult res;
            while (true)
            {
                // Asks for at least one object with no upper limit. Picking an option returns
                // Option instead, so the loop sets the format, saves it, refreshes the prompt and
                // asks again.
                res = go.GetMultiple(1, 0);
                if (res == Rhino.Input.GetResult.Option)
                {
                    int optIndex = go.Option().Index;
                    if (optIndex == optSTP) currentFormat = "STP";
                    else if (optIndex == optDXF) currentFormat = "DXF";
                    else if (optIndex == optIGES) currentFormat = "IGS";
                    else if (optIndex == optOBJ) currentFormat = "OBJ";
                    
                    // 记住用户的选择
                    File.WriteAllText(configPath, currentFormat);
                    go.SetCommandPrompt("请选择物件快速导出 (当前格式: " + currentFormat + ")");
                    continue;
                }
                break;
            }
            
            // Cancel or any other result ends the command without exporting.
            if (res != Rhino.Input.GetResult.Object) return; 
            
            // ===== 物理高亮选中的物体 =====
            doc.Objects.UnselectAll();
            // The picks become the document selection because Export works on the selected
            // objects.
            foreach (var objRef in go.Objects())
            {
                doc.Objects.Select(objRef.ObjectId, true, true, true); 
            }
            doc.Views.Redraw();

            // ===== 文件日期防重命名 =====
            string dir = Path.GetDirectoryName(currentFilePath);
            string baseName = Path.GetFileNameWithoutExtension(currentFilePath);
            string todayStr = DateTime.Now.ToString("yyyyMMdd");
            
            // Example: with files <date>003_part.stp and <date>7.dxf, the digit runs after the
            // eight-character date are 003 and 7. That gives maxSeq 7, so the new name uses 008.
            // Every format and model name in the folder shares one sequence.
            int maxSeq = 0;
            // Any listing error leaves maxSeq at 0, so numbering restarts at 001.
            try
            {
                string[] existingFiles = Directory.GetFiles(dir, todayStr + "*.*");
                foreach (var f in existingFiles)
                {
                    string name = Path.GetFileNameWithoutExtension(f);
                    if (name.StartsWith(todayStr))
                    {
                        string seqStr = name.Substring(8); 
                        string numPart = "";
                        foreach (char c in seqStr)
                        {
                            if (char.IsDigit(c)) numPart += c;
                            else break; 
                        }
                        int val;
                        if (!string.IsNullOrEmpty(numPart) && int.TryParse(numPart, out val))
                        {
                            if (val > maxSeq) maxSeq = val;
                        }
                    }
                }
            }
            catch {}

            int nextSeq = maxSeq + 1;
            // D3 pads to at least three digits; sequences of 1000 and above are written in full.
            string seqNum = nextSeq.ToString("D3");
            
            // 构造新的目标文件名：日期+序号_文件名.扩展名
            string newFileName = todayStr + seqNum + "_" + baseName + "." + currentFormat.ToLower();
            string targetPath = Path.Combine(dir, newFileName);

            // 采用高效静默 -Export 机制并指定目标路径
            string script = "_-Export \"" + targetPath + "\" _Enter";
            RhinoApp.WriteLine("正在静默导出 " + currentFormat + "，请稍候...");
            // Echo is off. _Enter closes the Export prompts after the quoted path. The return
            // value only says whether the script was accepted.
            bool scriptAccepted = RhinoApp.RunScript(script, false);

            // 导出完成后，真实检查目标文件是否真的产生。
            long producedSize = -1;
            // producedSize stays -1 when the file is missing or unreadable. An empty file gives 0,
            // which also counts as failure.
            try { if (File.Exists(targetPath)) producedSize = new FileInfo(targetPath).Length; } catch {}

            if (producedSize > 0)
            {
                RhinoApp.WriteLine("✅ 快速导出成功！文件已存至: " + targetPath);
                return;
            }

            // ===== 不成功 —— 报出真实原因。
            RhinoApp.WriteLine("❌ 导出没有生成文件。");
            RhinoApp.WriteLine("   目标: " + targetPath);
            RhinoApp.WriteLine(string.Format("   宏是否被接受: {0}   文件: {1}",
                scriptAccepted, (producedSize < 0 ? "不存在" : producedSize.ToString() + " 字节")));

            // These messages separate a rejected script from one that ran but produced no file.
            if (!scriptAccepted)
                RhinoApp.WriteLine("   宏没被接受 —— 多半是插件版本太老(1.0.12 之前的命令壳缺 ScriptRunner 声明)，请更新插件。");
            else
                RhinoApp.WriteLine("   宏执行了但没出文件 —— 检查目录是否可写、" + currentFormat + " 导出是否需要额外选项。");
        }
    }
}
