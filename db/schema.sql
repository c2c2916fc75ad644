-- CGSSWebTest 資料表(不存在才建立)；CGSSParameter 指向本機的 CGSS 替代服務(stubs/CGSSServer)
CREATE TABLE IF NOT EXISTS CGSSParameter (ServiceUrl varchar(200), Account varchar(50), Password varchar(50));
CREATE TABLE IF NOT EXISTS TransCGSData (Year int, CustomID varchar(50), CustomName varchar(200));
CREATE TABLE IF NOT EXISTS CGSSLog (CustomID varchar(50), UploadDateTime timestamp, UploadData text, UploadID varchar(50),
  UpLoadSuccessful varchar(1), Status text, StatusSearchDateTime timestamp);
CREATE TABLE IF NOT EXISTS CGSSLogDistinct (LIKE CGSSLog);
DELETE FROM CGSSParameter;
INSERT INTO CGSSParameter VALUES ('http://127.0.0.1:8081/', 'cgss', 'cgss');
