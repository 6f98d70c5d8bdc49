CREATE DATABASE time_attendance;
USE time_attendance;

CREATE TABLE settings (
  setting VARCHAR(64) NOT NULL PRIMARY KEY,
  value TEXT
);

INSERT INTO settings (setting, value) VALUES ('hardlock', '0'), ('hardlock_data', '');

CREATE TABLE public_holidays (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  datum DATE NOT NULL,
  stellingnaam VARCHAR(100) NOT NULL
);

CREATE TABLE connection_log (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY
);
