-- SQLite schema of the upload module: sqlite3 App_Data/upload.db < schema.sql
CREATE TABLE c_company (rec_id INTEGER PRIMARY KEY, name TEXT, auth_domain TEXT);
CREATE TABLE c_user (rec_id INTEGER PRIMARY KEY, company_id INTEGER NOT NULL REFERENCES c_company(rec_id), account TEXT NOT NULL, name TEXT);
CREATE TABLE c_item_category (rec_id INTEGER PRIMARY KEY, name TEXT NOT NULL);
CREATE TABLE c_item (rec_id INTEGER PRIMARY KEY, category_id INTEGER, name TEXT, description TEXT, version TEXT,
  is_published INTEGER, fee_type INTEGER, fee INTEGER, org_filename TEXT, creator_id INTEGER);
-- status: 0 未生效, 1 生效, 2 暫停, 3 廢棄, 4 完成
CREATE TABLE c_order (rec_id INTEGER PRIMARY KEY, item_id INTEGER, quantity INTEGER, valid_time DATETIME, status INTEGER, creator_id INTEGER);
CREATE TABLE c_inventory (rec_id INTEGER PRIMARY KEY, item_id INTEGER, order_id INTEGER, quantity INTEGER, valid_time DATETIME,
  creator_id INTEGER, created_time DATETIME DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE c_message (rec_id INTEGER PRIMARY KEY, user_id INTEGER, sender_id INTEGER, subject TEXT, content TEXT, type INTEGER,
  created_time DATETIME DEFAULT CURRENT_TIMESTAMP);
INSERT INTO c_item_category (rec_id, name) VALUES (1, '應用程式'), (2, '文件'), (3, '影音');
