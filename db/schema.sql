-- Tables that SMSJob reads through EventTransactionBL. Load into an empty database.

-- One row per HTTP SMS gateway. remark picks the request style: "json", "thridParty", or anything
-- else for the template style that fills #to, #message, #GUID and #templateid in parameters.
CREATE TABLE sms_gateway (
    gateway_id serial PRIMARY KEY,
    url text NOT NULL,
    user_name text NOT NULL DEFAULT '',
    password text NOT NULL DEFAULT '',
    parameters text NOT NULL DEFAULT '',
    remark text NOT NULL DEFAULT ''
);

-- A batch of alerts; schedule_date NULL means send by age. UpdateAlertTray writes the rest.
CREATE TABLE alert_tray (
    tray_id serial PRIMARY KEY,
    schedule_date timestamp,
    status integer NOT NULL DEFAULT 0,
    is_started integer NOT NULL DEFAULT 0,
    remark text
);

-- One row per SMS. tray_id 0 means no tray (and has no alert_tray row); status 0 is pending,
-- 1 sent, 2 failed, -99 expired, and response holds UpdateTransaction's text.
CREATE TABLE event_transaction (
    transaction_id serial PRIMARY KEY,
    tray_id integer NOT NULL DEFAULT 0,
    gateway_id integer NOT NULL REFERENCES sms_gateway,
    alert_to text NOT NULL,
    message text NOT NULL,
    guid text NOT NULL DEFAULT '',
    smstemplate_id text NOT NULL DEFAULT '',
    creation_date timestamp NOT NULL DEFAULT now(),
    status integer NOT NULL DEFAULT 0,
    response text
);
