<%@ Page Language="C#" Async="true" Inherits="ValtaTor.frmeSign" %>
<html>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:SqlDataSource ID="sqlDSPDF" runat="server" EnableViewState="false" ConnectionString="<%$ ConnectionStrings:eSign %>" ProviderName="<%$ ConnectionStrings:eSign.ProviderName %>" />
        <asp:SqlDataSource ID="sqlDSDocuSign" runat="server" EnableViewState="false" ConnectionString="<%$ ConnectionStrings:eSign %>" ProviderName="<%$ ConnectionStrings:eSign.ProviderName %>" />
        <asp:HiddenField ID="hdnImgData" runat="server" />
        <asp:HiddenField ID="hdnUserId" runat="server" />
        <asp:HiddenField ID="hdnFileName" runat="server" />
        <asp:HiddenField ID="hdnUrl" runat="server" />
        <asp:HiddenField ID="hdnClientId" runat="server" />
        <asp:HiddenField ID="address" runat="server" />
        <asp:Label ID="lblErrMsg" runat="server" />
        <asp:Panel ID="Panel1" runat="server">
            <iframe id="pdfviewer" runat="server"></iframe>
            <asp:Button ID="btnSaveeSign" runat="server" Text="eSign" OnClick="btnSaveeSign_Click" />
            <asp:LinkButton ID="lbtnBNote" runat="server" />
        </asp:Panel>
        <ajaxToolkit:ModalPopupExtender ID="mpeBillingNote" runat="server" TargetControlID="lbtnBNote" PopupControlID="pnlBillingNote" />
        <asp:Panel ID="pnlBillingNote" runat="server">
            <asp:Label ID="lblHeader" runat="server" Text="Enter your name to sign" /><br />
            <asp:TextBox ID="txtName" runat="server" />
            <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
            <asp:Button ID="btnClose" runat="server" Text="Close" />
        </asp:Panel>
    </form>
</body>
</html>
