<%@ WebHandler Language="C#" Class="vs.com.galretro.dds3.basic.upload.UploadFile" %>
