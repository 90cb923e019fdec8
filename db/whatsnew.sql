-- The legacy What's New feed table that WhatsNewService reads.
CREATE TABLE IF NOT EXISTS whatsnew (
  serverID INT NOT NULL,
  posted DATETIME NOT NULL DEFAULT '0000-00-00 00:00:00',
  message TEXT NOT NULL
) DEFAULT CHARSET=latin1;
