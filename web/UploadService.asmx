<%@ WebService Language="C#" Class="vs.com.galretro.pam.basic.upload.WebService_IInventory" %>
