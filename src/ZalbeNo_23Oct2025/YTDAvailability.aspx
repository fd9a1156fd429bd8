<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="YTDAvailability.aspx.cs" Inherits="prjZalbeNo.YTDAvailability" %>
<%@ Register Src="~/SessionCheck.ascx" TagName="SessionCheck" TagPrefix="uc" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <title>YTD Availability</title>
</head>
<body>
    <form runat="server">
        <uc:SessionCheck ID="ucId" runat="server" OnInit="ucId_Init" />
        <h3>YTD Availability</h3>
        <table>
            <tr>
                <td><asp:Label ID="lblExec" runat="server" /></td>
                <td><asp:DropDownList ID="ddlUser" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlUser_SelectedIndexChanged" /></td>
            </tr>
            <tr>
                <td><asp:Label ID="lblBrand" runat="server" /></td>
                <td><asp:DropDownList ID="ddlBrand" runat="server" /></td>
            </tr>
            <tr>
                <td><asp:Label ID="lblCustClass" runat="server" /></td>
                <td><asp:DropDownList ID="ddlCustClass" runat="server" /></td>
            </tr>
            <tr>
                <td></td>
                <td><asp:CheckBox ID="chkPrvYear" runat="server" Text="Previous Year" /></td>
            </tr>
            <tr>
                <td></td>
                <td>
                    <asp:Button ID="btnGenerate" runat="server" Text="Generate" OnClick="btnGenerate_Click" />
                    <asp:Button ID="btnExportExcel" runat="server" Text="Export to Excel" Enabled="false" OnClick="btnExportExcel_Click" />
                </td>
            </tr>
        </table>
        <asp:Label ID="lblRecentCriteria" runat="server" />
        <asp:Label ID="lblErrorMessage" runat="server" ForeColor="Red" />
        <br />
        <asp:Label ID="Label1" runat="server" />
    </form>
</body>
</html>
