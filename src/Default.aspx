<%@ Page Language="C#" MasterPageFile="~/Site.master" CodeBehind="Default.aspx.cs" Inherits="Default" %>
<asp:Content ContentPlaceHolderID="Main" runat="server">
  <div id="divForm" runat="server">
    <h2><asp:Label ID="Step1" runat="server" Text="1" /> <asp:Label ID="Step1Tag" runat="server" Text="<%$ Resources:LocalizedText, Step1Tag %>" /></h2>
    <h3><asp:Label ID="Step1Title" runat="server" Text="<%$ Resources:LocalizedText, Step1Title %>" /></h3>
    <p><asp:Label ID="Step1Desc" runat="server" Text="<%$ Resources:LocalizedText, Step1Desc %>" /></p>
    <asp:Label ID="BrowseBtn" runat="server" Text="<%$ Resources:LocalizedText, BrowseBtn %>" />
    <input type="file" id="oFile" runat="server" multiple="multiple" />

    <h2><asp:Label ID="Step2" runat="server" Text="2" /> <asp:Label ID="Step2Tag" runat="server" Text="<%$ Resources:LocalizedText, Step2Tag %>" /></h2>
    <h3><asp:Label ID="Step2ContactTitle" runat="server" Text="<%$ Resources:LocalizedText, Step2ContactTitle %>" /></h3>
    <asp:TextBox ID="FromEmail" runat="server" />
    <p><asp:Label ID="Step2CtonactTag" runat="server" Text="<%$ Resources:LocalizedText, Step2CtonactTag %>" /></p>
    <h3><asp:Label ID="Step2MsgTitle" runat="server" Text="<%$ Resources:LocalizedText, Step2MsgTitle %>" /></h3>
    <asp:TextBox ID="oMsg" runat="server" TextMode="MultiLine" />
    <p><asp:Label ID="Step2MsgTag" runat="server" Text="<%$ Resources:LocalizedText, Step2MsgTag %>" /></p>

    <h2><asp:Label ID="Step3" runat="server" Text="3" /> <asp:Label ID="Step3Tag" runat="server" Text="<%$ Resources:LocalizedText, Step3Tag %>" /></h2>
    <div id="divError" runat="server" visible="false"><asp:Label ID="lblError" runat="server" /></div>
    <asp:Button ID="btnUpload" runat="server" Text="<%$ Resources:LocalizedText, btnUpload %>" OnClick="btnUpload_Click" />
  </div>

  <div id="divConfirm" runat="server" visible="false">
    <h2><asp:Label ID="Step4" runat="server" Text="4" /> <asp:Label ID="Step4Tag" runat="server" Text="<%$ Resources:LocalizedText, Step4Tag %>" /></h2>
    <p><asp:Label ID="Step4ConfirmMsg" runat="server" Text="<%$ Resources:LocalizedText, Step4ConfirmMsg %>" /></p>
    <asp:Panel ID="frmConfirmation" runat="server"><asp:Label ID="lblUploadResult" runat="server" /></asp:Panel>
    <p><asp:Label ID="Step4AnotherMsg" runat="server" Text="<%$ Resources:LocalizedText, Step4AnotherMsg %>" /></p>
    <asp:Button ID="NewRequest" runat="server" Text="<%$ Resources:LocalizedText, NewRequest %>" OnClick="NewRequest_Click" />
    <asp:Panel ID="frmHeaders" runat="server"><asp:Label ID="lblReqHeaders" runat="server" /></asp:Panel>
  </div>
</asp:Content>
