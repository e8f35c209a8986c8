/*
 * Builds a modal dialog where the user picks an optional routing JSON plus geoip.dat and
 * geosite.dat, working on a copy of the previous selection. Each file row's pick and clear buttons
 * write through getter/setter delegates into Selection, and every change unticks the consent box.
 * Apply is enabled only when nothing is selected or consent is ticked. Apply closes with OK, after
 * which the caller reads Selection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace NetworkDiagnostics {
    internal sealed class SelectedFilesForm:Form {
        /// <summary>
        /// Working copy edited by the rows; the constructor argument itself is never written to.
        /// </summary>
        internal SelectedFiles Selection{get;private set;}
        private readonly CheckBox consent=new CheckBox();
        private readonly Button accept=new Button();
        internal SelectedFilesForm(SelectedFiles previous) {
            // Copying the three paths means Cancel leaves the caller's object as it was.
            Selection=new SelectedFiles {ProfilePath=previous.ProfilePath,GeoIpPath=previous.GeoIpPath,GeoSitePath=previous.GeoSitePath};
            Text="Дополнительные файлы Happ";
            Font=new Font("Segoe UI",10F);
            AutoScaleMode=AutoScaleMode.Dpi;
            ClientSize=new Size(680,480);
            MinimumSize=new Size(650,510);
            StartPosition=FormStartPosition.CenterParent;
            MinimizeBox=false;MaximizeBox=false;
            TableLayoutPanel root=new TableLayoutPanel {Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=1,RowCount=7,AutoScroll=true};
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // Seven auto-sized rows, one per control added below: intro label, three file rows,
            // info label, consent box and footer.
            for(int i=0;i<7;i++) root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);
            root.Controls.Add(new Label{AutoSize=true,MaximumSize=new Size(620,0),Text="Необязательный шаг для геофайлов. Выберите JSON маршрутизации и/или DAT вручную. Программа не ищет другие файлы. Проверьте в Happ, что выбранные файлы используются сейчас."});
            AddFileRow(root,"JSON профиля",true,null,()=>Selection.ProfilePath,p=>Selection.ProfilePath=p);
            AddFileRow(root,"geoip.dat",false,"geoip.dat",()=>Selection.GeoIpPath,p=>Selection.GeoIpPath=p);
            AddFileRow(root,"geosite.dat",false,"geosite.dat",()=>Selection.GeoSitePath,p=>Selection.GeoSitePath=p);
            root.Controls.Add(new Label{AutoSize=true,MaximumSize=new Size(620,0),Text="В отчёт попадут разрешённые URL, размер, дата, SHA-256, результат проверки структуры DAT и ACL. Профиль, DAT, пути и имена ACL не включаются в ZIP. Запись не выполняется."});
            // Example: once geoip.dat is chosen, Apply stays disabled until this box is ticked;
            // with no files at all it stays enabled either way.
            consent.Text="Разрешаю чтение выбранных файлов и проверки разрешённых URL.";consent.Dock=DockStyle.Fill;consent.Height=50;consent.CheckedChanged+=(_,__)=>accept.Enabled=consent.Checked||!Selection.HasFiles;
            root.Controls.Add(consent);
            FlowLayoutPanel footer=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,FlowDirection=FlowDirection.RightToLeft};
            // If the previous selection already had files, consent must be given again before
            // Apply works.
            accept.Text="Применить";accept.AutoSize=true;accept.Enabled=!Selection.HasFiles;accept.Click+=(_,__)=>{DialogResult=DialogResult.OK;Close();};
            Button cancel=new Button{Text="Отмена",AutoSize=true,DialogResult=DialogResult.Cancel};
            footer.Controls.Add(accept);footer.Controls.Add(cancel);root.Controls.Add(footer);CancelButton=cancel;
            // Runs after all seven rows exist, so each one gets the same vertical spacing.
            foreach(Control c in root.Controls) c.Margin=new Padding(3,6,3,6);
        }
        private void AddFileRow(TableLayoutPanel root,string title,bool profile,string filename,Func<string> get,Action<string> set) {
            TableLayoutPanel row=new TableLayoutPanel {Dock=DockStyle.Top,Height=44,ColumnCount=3,RowCount=1};
            row.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,200));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,90));
            Button b=new Button {Text=title+"…",Dock=DockStyle.Fill,AutoSize=true};
            // Reflects the copied path, so rows opened with an earlier choice show it as selected.
            Label status=new Label {Text=get()==null?"Не выбран":"Выбран",AutoSize=true,Anchor=AnchorStyles.Left};
            Button clear=new Button {Text="Убрать",Dock=DockStyle.Fill,AutoSize=true};
            // Unticking only raises CheckedChanged if the box was ticked, so Apply's state is
            // recomputed explicitly afterwards.
            clear.Click+=(_,__)=>{set(null);status.Text="Не выбран";consent.Checked=false;accept.Enabled=!Selection.HasFiles;};
            b.Click+=(_,__) => {
                using(OpenFileDialog d=new OpenFileDialog {Title=profile?"JSON маршрутизации Happ, не подписка":"Выберите "+filename,Filter=profile?"JSON|*.json":"DAT|*.dat",CheckFileExists=true}) {
                    if(d.ShowDialog(this)!=DialogResult.OK) return;
                    // DAT files must also carry the exact expected name, ignoring case:
                    // "GeoIP.DAT" passes for geoip.dat, while "geoip-lite.dat" is rejected despite
                    // its extension.
                    if(!FileProbes.IsSelectedFile(d.FileName,profile)||(!profile&&!string.Equals(Path.GetFileName(d.FileName),filename,StringComparison.OrdinalIgnoreCase))) {
                        MessageBox.Show(this,profile?"Нужен локальный JSON до 1 МиБ без файловых ссылок.":"Нужен локальный "+filename+" до 64 МиБ без файловых ссылок.");
                        return;
                    }
                    set(d.FileName);status.Text="Выбран";consent.Checked=false;accept.Enabled=false;
                }
            };
            // Cells fill in the order added: the pick button in the 200-pixel column, the status
            // label in the stretching one, and the clear button in the 90-pixel one.
            row.Controls.Add(b);row.Controls.Add(status);row.Controls.Add(clear);root.Controls.Add(row);
        }
    }
}
