INSERT INTO [Passport_app] (appid,appname,appurl,appkey,apptype,appurlpath) VALUES (1,'app1','http://127.0.0.1:8080/app1/','app1key',1,'PassportBridgeHandler.ashx');
INSERT INTO [Passport_app] (appid,appname,appurl,appkey,apptype,appurlpath) VALUES (2,'app2','http://127.0.0.1:8080/app2/','app2key',0,'PassportBridgeHandler.ashx');
