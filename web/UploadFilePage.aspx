<%@ Page Language="C#" Inherits="vs.com.galretro.pam.basic.upload.UploadFilePage" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>上傳模組</title></head>
<body>
<form id="form1" runat="server" action="UploadFile.ashx" method="post" enctype="multipart/form-data">
    <asp:HiddenField ID="hfDomain" runat="server" />
    <asp:HiddenField ID="hfToken" runat="server" />
    類別 <select name="selCategory"><option value="1">應用程式</option><option value="2">文件</option><option value="3">影音</option></select><br />
    名稱 <input name="tbName" /><br />
    描述 <textarea name="taDescription"></textarea><br />
    版本 <input name="tbVer1" size="2" />.<input name="tbVer2" size="2" />.<input name="tbVer3" size="2" />.<input name="tbVer4" size="2" /><br />
    收費 <select name="selFeeType"><option value="0">免費</option><option value="1">付費</option></select> <input name="tbFee" value="0" /><br />
    <input type="file" name="file1" /><br />
    <input type="file" name="file2" /><br />
    <input type="submit" value="上傳" />
</form>
</body>
</html>
