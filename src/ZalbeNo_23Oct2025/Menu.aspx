<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Menu.aspx.cs" Inherits="prjZalbeNo.Menu" %>

<!DOCTYPE html>
<html>
<head>
    <title>ZalbeNo - Menu</title>
</head>
<body>
    <asp:Label ID="lblMenu" runat="server" />
</body>
</html>
