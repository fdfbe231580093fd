var setting = { cdn: "http://127.0.0.1:6263/cdn/" };
