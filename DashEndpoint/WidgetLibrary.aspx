<%@ Page Language="C#" AutoEventWireup="true" Inherits="DashEndpoint.WidgetLibrary" %>
<!DOCTYPE html>
<html>
<head>
    <title>Widget library</title>
    <link rel="stylesheet" href="dashboard.css" />
    <script>
        // Adds or removes one widget of the user's dashboard, then shows the library again.
        function updateWidget(buttonID, status) {
            var id = buttonID.replace('ControlWidget', '');
            var body = 'AddWidgetIDs=' + (status === 'Add' ? id : '') + '&RemoveWidgetIDs=' + (status === 'Remove' ? id : '');
            fetch('Dashboard.asmx/UpdateWidgets', { method: 'POST', credentials: 'same-origin', body: body,
                headers: { 'Content-Type': 'application/x-www-form-urlencoded' } }).then(function () { location.reload(); });
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <p><a href="DashBoard.aspx">Dashboard</a></p>
        <asp:Repeater ID="rptLibraryWidgets" runat="server">
            <ItemTemplate>
                <div class="libWidget">
                    <img src="<%# Eval("LibraryImage") %>" alt="" />
                    <h3><%# Eval("Title") %></h3>
                    <p><%# Eval("Description") %></p>
                    <button type="button" id="<%# Eval("buttonID") %>" class="<%# Eval("buttonClass") %>"
                        onclick="updateWidget(this.id, '<%# Eval("Status") %>')"
                        <%# (string)Eval("Status") == "Required" ? "disabled" : "" %>><%# Eval("buttonTitle") %></button>
                </div>
            </ItemTemplate>
        </asp:Repeater>
    </form>
</body>
</html>
