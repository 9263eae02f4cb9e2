-- The traffic database the product's traffic monitor writes and the client's traffic graph reads:
-- one row per connection and second.
CREATE TABLE IF NOT EXISTS traffic (
    time INTEGER NOT NULL,          -- whole seconds since 1970-01-01 UTC
    remote_address BLOB,            -- the remote address's bytes, or NULL
    remote_port INTEGER,            -- the remote port, or NULL with no address
    process TEXT,                   -- the path of the process, or NULL
    description TEXT,               -- what the monitor calls the traffic
    upload INTEGER NOT NULL,        -- bytes sent in that second
    download INTEGER NOT NULL       -- bytes received in that second
);
CREATE INDEX IF NOT EXISTS traffic_time ON traffic (time);
